namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class set_network_settingRequest {
        
        /// <remarks/>
        public NETWORK_SETTING_ENTRY_TYPE type {
            // A null information entry writes no element; type is written whenever it is not null.
            get;
            set;
        }
        
        /// <remarks/>
        public NETWORK_SETTING_ENTRY information {
            get;
            set;
        }
    }
}
