#pragma warning disable 1591

namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class REST_ENTRY {
        
        private AuthenticationAuthorizationService.ON_OFF_TYPE modeField;
        
        private bool modeFieldSpecified;
        
        private AuthenticationAuthorizationService.ON_OFF_TYPE secure_modeField;
        
        private bool secure_modeFieldSpecified;

        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE mode {
            get {
                return this.modeField;
            }
            set {
                this.modeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool modeSpecified {
            get {
                return this.modeFieldSpecified;
            }
            set {
                this.modeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE secure_mode {
            get {
                return this.secure_modeField;
            }
            set {
                this.secure_modeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool secure_modeSpecified {
            get {
                return this.secure_modeFieldSpecified;
            }
            set {
                this.secure_modeFieldSpecified = value;
            }
        }
    }
}

#pragma warning restore 1591
