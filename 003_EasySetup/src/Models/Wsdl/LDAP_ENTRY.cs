namespace EasySetup.Models.Wsdl {
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class LDAP_ENTRY {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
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
        public int seach_timeout {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool seach_timeoutSpecified {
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
        public int max_seach_result {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool max_seach_resultSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string seach_base {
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
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("multi_ldap_server_setting")]
        public MULTI_LDAP_SERVER_SETTING_ENTRY[] multi_ldap_server_setting {
            get;
            set;
        }
    }
}
