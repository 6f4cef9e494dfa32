namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class get_network_settingRequest {
        
        /// <remarks/>
        public NETWORK_SETTING_ENTRY_TYPE type {
            // There is no typeSpecified flag, so a non-null type is always written.
            get;
            set;
        }
    }
}
