namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class DIRECT_WIFI_SETTING_ENTRY {
        
        /// <remarks/>
        public string ssid {
            // A null ssid or password is left out; both enums are always sent, defaulting to OPEN
            // and AUTO.
            get;
            set;
        }
        
        /// <remarks/>
        public string password {
            get;
            set;
        }
        
        /// <remarks/>
        public AUTHENTICATION_TYPE network_authentication {
            get;
            set;
        }
        
        /// <remarks/>
        public ENCRYPTION_ALGORITHM_TYPE encryption {
            get;
            set;
        }
    }
}
