namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class SECURE_PROTOCOLS_ENTRY {
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE ssl_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ssl_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public SECURE_PROTOCOLS_SERVER_ENTRY server_setting {
            get;
            set;
        }
        
        /// <remarks/>
        public SECURE_PROTOCOLS_CLIENT_ENTRY client_setting {
            get;
            set;
        }
    }
    
}
