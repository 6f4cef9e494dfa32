namespace EasySetup.Models.Wsdl {
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class EVENT_ERROR_TRAP_ITEM_ENTRY {
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE add_paper {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool add_paperSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE add_toner {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool add_tonerSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE paper_jam {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool paper_jamSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE low_toner {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool low_tonerSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE cover_open {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool cover_openSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE all_other_errors {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool all_other_errorsSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE near_full_waste_toner {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool near_full_waste_tonerSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public EasySetup.Models.Wsdl.AuthenticationAuthorizationService.ON_OFF_TYPE full_waste_toner {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool full_waste_tonerSpecified {
            get;
            set;
        }
    }
    
}
