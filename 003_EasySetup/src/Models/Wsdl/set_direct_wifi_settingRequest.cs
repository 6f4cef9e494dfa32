namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class set_direct_wifi_settingRequest {
        
        /// <remarks/>
        public DIRECT_WIFI_SETTING_ENTRY wifi_information {
            // SoapRequest writes each non-null property of this entry as a child element.
            get;
            set;
        }
    }
}
