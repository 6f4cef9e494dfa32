#pragma warning disable 1591

namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class HTTP_ENTRY {
        
        private AuthenticationAuthorizationService.ON_OFF_TYPE protocol_modeField;
        
        private bool protocol_modeFieldSpecified;
        
        private AuthenticationAuthorizationService.ON_OFF_TYPE ssl_protocol_modeField;
        
        private bool ssl_protocol_modeFieldSpecified;
        
        private AVAILABLE_NETWORK_TYPE[] available_networkField;
        
        private AVAILABLE_NETWORK_TYPE[] ssl_available_networkField;
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
            get {
                return this.protocol_modeField;
            }
            set {
                this.protocol_modeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool protocol_modeSpecified {
            get {
                return this.protocol_modeFieldSpecified;
            }
            set {
                this.protocol_modeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE ssl_protocol_mode {
            get {
                return this.ssl_protocol_modeField;
            }
            set {
                this.ssl_protocol_modeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ssl_protocol_modeSpecified {
            get {
                return this.ssl_protocol_modeFieldSpecified;
            }
            set {
                this.ssl_protocol_modeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("available_network")]
        public AVAILABLE_NETWORK_TYPE[] available_network {
            get {
                return this.available_networkField;
            }
            set {
                this.available_networkField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ssl_available_network")]
        public AVAILABLE_NETWORK_TYPE[] ssl_available_network {
            get {
                return this.ssl_available_networkField;
            }
            set {
                this.ssl_available_networkField = value;
            }
        }
    }
}

#pragma warning restore 1591
