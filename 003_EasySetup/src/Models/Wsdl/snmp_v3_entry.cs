namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class SNMP_V3_ENTRY {
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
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
        public SNMP_V3_ENCRYPTION_TYPE encryption_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool encryption_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public SNMP_V3_HASH_TYPE hash_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool hash_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE authentication_mode {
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
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE privacy_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool privacy_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string read_user_name {
            get;
            set;
        }
        
        /// <remarks/>
        public string read_user_password {
            get;
            set;
        }
        
        /// <remarks/>
        public string read_write__user_name {
            get;
            set;
        }
        
        /// <remarks/>
        public string read_write__user_password {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("available_network")]
        public AVAILABLE_NETWORK_TYPE[] available_network {
            get;
            set;
        }
    }
    
}
