namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class IPSEC_RULE_ENTRY {
        
        /// <remarks/>
        public IPSEC_POLICY_ENTRY policy {
            get;
            set;
        }
        
        /// <remarks/>
        public IPSEC_IKE_PHASE1_ENTRY ike_phase1 {
            get;
            set;
        }
        
        /// <remarks/>
        public IPSEC_IKE_PHASE2_ENTRY ike_phase2 {
            get;
            set;
        }
        
        /// <remarks/>
        public IPSEC_IKE_AUTHENTICATION_ENTRY ike_authentication {
            get;
            set;
        }
        
        /// <remarks/>
        public IPSEC_IKE_MANUAL_KEY_SETTING_ENTRY ike_manual_key_settings {
            get;
            set;
        }
        
        /// <remarks/>
        public IPSEC_IKE_AUTHENTICATION_REMOTE_ENTRY ike_authentication_remote {
            get;
            set;
        }
    }
    
}
