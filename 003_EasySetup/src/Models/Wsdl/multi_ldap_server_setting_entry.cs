namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    public class MULTI_LDAP_SERVER_SETTING_ENTRY {
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enableSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string address_book_name {
            get;
            set;
        }
        
        /// <remarks/>
        public string server_name {
            get;
            set;
        }
        
        /// <remarks/>
        public int port_number {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool port_numberSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public int search_timeout {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool search_timeoutSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string user_name {
            get;
            set;
        }
        
        /// <remarks/>
        public string password {
            get;
            set;
        }
        
        /// <remarks/>
        public int max_search_result {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool max_search_resultSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string search_base {
            get;
            set;
        }
        
        /// <remarks/>
        public LDAP_ENCRYPTION_TYPE ldaps_protocol_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ldaps_protocol_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public LDAP_DISPLAY_MODE_TYPE display_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool display_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public LDAP_AUTHENTICATION_MODE_TYPE authentication_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authentication_modeSpecified {
            get;
            set;
        }
    }
    
}
