namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class IEEE_802_1X_ENTRY {
        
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
        public IEEE_802_1X_AUTHENTICATION_TYPE authentication_mode {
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
        public string common_name {
            get;
            set;
        }
        
        /// <remarks/>
        public IEEE_802_1X_COMMON_NAME_CHECK_TYPE check_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool check_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE expiration_verification {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool expiration_verificationSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IEEE_802_1X_INNER_PROTOCOL_TYPE inner_protocol {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool inner_protocolSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_mode_for_wirelessSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IEEE_802_1X_AUTHENTICATION_TYPE authentication_mode_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authentication_mode_for_wirelessSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string user_name_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        public string password_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        public string common_name_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        public IEEE_802_1X_COMMON_NAME_CHECK_TYPE check_mode_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool check_mode_for_wirelessSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public IEEE_802_1X_INNER_PROTOCOL_TYPE inner_protocol_for_wireless {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool inner_protocol_for_wirelessSpecified {
            get;
            set;
        }
    }
    
}
