namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class SECURE_PROTOCOLS_SERVER_ENTRY {
        
        /// <remarks/>
        public SECURE_PROTOCOLS_SERVER_ENCRYPTION_ENTRY effective_encryption_mode {
            get;
            set;
        }
        
        /// <remarks/>
        public SECURITY_POLICY_TYPE http_security {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool http_securitySpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public SECURITY_POLICY_TYPE ipp_security {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ipp_securitySpecified {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("tls_version")]
        public SECURE_PROTOCOLS_TLS_VERSION_TYPE[] tls_version {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("hash_mode")]
        public SECURE_PROTOCOLS_HASH_TYPE[] hash_mode {
            get;
            set;
        }
        
        /// <remarks/>
        public SECURITY_POLICY_TYPE enhanced_wsd_security {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enhanced_wsd_securitySpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public SECURITY_POLICY_TYPE escl_security {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool escl_securitySpecified {
            get;
            set;
        }
    }
    
}
