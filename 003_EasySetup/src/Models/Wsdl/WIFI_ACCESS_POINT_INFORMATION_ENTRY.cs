namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class WIFI_ACCESS_POINT_INFORMATION_ENTRY {
        
        /// <remarks/>
        public string ssid {
            // A null string property writes no element at all.
            get;
            set;
        }
        
        /// <remarks/>
        public string bssid {
            get;
            set;
        }
        
        /// <remarks/>
        public WIRELESS_LAN_SECURITY_TYPE security {
            // Always sent, as OPEN when not set.
            get;
            set;
        }
        
        /// <remarks/>
        public int rssi {
            get;
            set;
        }
        
        /// <remarks/>
        public string wep_key {
            get;
            set;
        }
        
        /// <remarks/>
        public WEP_KEY_INDEX_TYPE wep_key_index {
            // Written only while wep_key_indexSpecified is true; otherwise no index element is
            // sent, not INDEX_0.
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool wep_key_indexSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string pre_shared_key {
            get;
            set;
        }
    }
}
