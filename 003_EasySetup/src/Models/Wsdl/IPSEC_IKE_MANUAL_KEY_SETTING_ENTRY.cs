#pragma warning disable 1591

namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.jalrovikmita.com/ws/km-wsdl/setting/device_setting")]
    public class IPSEC_IKE_MANUAL_KEY_SETTING_ENTRY {
        
        private string protocol_modeField;
        
        private string hash_modeField;
        
        private string encryption_modeField;
        
        private string spi_formatField;
        
        private int spi_for_inboundField;
        
        private bool spi_for_inboundFieldSpecified;
        
        private int spi_for_outboundField;
        
        private bool spi_for_outboundFieldSpecified;
        
        private string key_formatField;
        
        private string authentication_key_for_inboundField;
        
        private string authentication_key_for_outboundField;
        
        private string encryption_key_for_inboundField;
        
        private string encryption_key_for_outboundField;
        
        /// <remarks/>
        public string protocol_mode {
            get {
                return this.protocol_modeField;
            }
            set {
                this.protocol_modeField = value;
            }
        }
        
        /// <remarks/>
        public string hash_mode {
            get {
                return this.hash_modeField;
            }
            set {
                this.hash_modeField = value;
            }
        }
        
        /// <remarks/>
        public string encryption_mode {
            get {
                return this.encryption_modeField;
            }
            set {
                this.encryption_modeField = value;
            }
        }
        
        /// <remarks/>
        public string spi_format {
            get {
                return this.spi_formatField;
            }
            set {
                this.spi_formatField = value;
            }
        }
        
        /// <remarks/>
        public int spi_for_inbound {
            get {
                return this.spi_for_inboundField;
            }
            set {
                this.spi_for_inboundField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool spi_for_inboundSpecified {
            get {
                return this.spi_for_inboundFieldSpecified;
            }
            set {
                this.spi_for_inboundFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public int spi_for_outbound {
            get {
                return this.spi_for_outboundField;
            }
            set {
                this.spi_for_outboundField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool spi_for_outboundSpecified {
            get {
                return this.spi_for_outboundFieldSpecified;
            }
            set {
                this.spi_for_outboundFieldSpecified = value;
            }
        }
        
        /// <remarks/>
        public string key_format {
            get {
                return this.key_formatField;
            }
            set {
                this.key_formatField = value;
            }
        }
        
        /// <remarks/>
        public string authentication_key_for_inbound {
            get {
                return this.authentication_key_for_inboundField;
            }
            set {
                this.authentication_key_for_inboundField = value;
            }
        }
        
        /// <remarks/>
        public string authentication_key_for_outbound {
            get {
                return this.authentication_key_for_outboundField;
            }
            set {
                this.authentication_key_for_outboundField = value;
            }
        }
        
        /// <remarks/>
        public string encryption_key_for_inbound {
            get {
                return this.encryption_key_for_inboundField;
            }
            set {
                this.encryption_key_for_inboundField = value;
            }
        }
        
        /// <remarks/>
        public string encryption_key_for_outbound {
            get {
                return this.encryption_key_for_outboundField;
            }
            set {
                this.encryption_key_for_outboundField = value;
            }
        }
    }
}

#pragma warning restore 1591
