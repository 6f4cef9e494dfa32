namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class IPSEC_POLICY_ENTRY {
        
        /// <remarks/>
        public string name {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE enable_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enable_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IP_TYPE ip_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ip_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE ipv4_address {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE subnet_mask {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE ipv6_address {
            get;
            set;
        }
        
        /// <remarks/>
        public int prefix_length {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool prefix_lengthSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string remote_peer_address {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool remote_peer_addressSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string key_management_type {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool key_management_typeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string capsulation_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool capsulation_modeSpecified {
            get;
            set;
        }
    }
    
}
