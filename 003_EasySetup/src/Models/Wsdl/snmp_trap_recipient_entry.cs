namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class SNMP_TRAP_RECIPIENT_ENTRY {
        
        /// <remarks/>
        public string trap_community {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV4_ADDRESS_TYPE trap_ipv4_address {
            get;
            set;
        }
        
        /// <remarks/>
        public IPV6_ADDRESS_TYPE trap_ipv6_address {
            get;
            set;
        }
        
        /// <remarks/>
        public IPX_ADDRESS_TYPE trap_ipx_address {
            get;
            set;
        }
        
        /// <remarks/>
        public EVENT_ERROR_TRAP_ITEM_ENTRY selected_errors {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE trap_ipv4_enable_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool trap_ipv4_enable_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE trap_ipv6_enable_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool trap_ipv6_enable_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE trap_ipx_enable_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool trap_ipx_enable_modeSpecified {
            get;
            set;
        }
    }
    
}
