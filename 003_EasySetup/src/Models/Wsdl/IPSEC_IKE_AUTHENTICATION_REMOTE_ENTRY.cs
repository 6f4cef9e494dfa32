#pragma warning disable 1591

namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class IPSEC_IKE_AUTHENTICATION_REMOTE_ENTRY {
        
        private string authentication_modeField;
        
        private bool authentication_modeFieldSpecified;
        
        private string shared_keyField;
        
        private string remote_id_typeField;
        
        private bool remote_id_typeFieldSpecified;
        
        private string remote_idField;
        
        private bool remote_idFieldSpecified;
        
        /// <remarks/>
        public string authentication_mode {
            get {
                return this.authentication_modeField;
            }
            set {
                this.authentication_modeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authentication_modeSpecified {
            get {
                return this.authentication_modeFieldSpecified;
            }
            set {
                this.authentication_modeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public string shared_key {
            get {
                return this.shared_keyField;
            }
            set {
                this.shared_keyField = value;
            }
        }
        
        /// <remarks/>
        public string remote_id_type {
            get {
                return this.remote_id_typeField;
            }
            set {
                this.remote_id_typeField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool remote_id_typeSpecified {
            get {
                return this.remote_id_typeFieldSpecified;
            }
            set {
                this.remote_id_typeFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public string remote_id {
            get {
                return this.remote_idField;
            }
            set {
                this.remote_idField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool remote_idSpecified {
            get {
                return this.remote_idFieldSpecified;
            }
            set {
                this.remote_idFieldSpecified = value;
            }
        }
    }
}

#pragma warning restore 1591
