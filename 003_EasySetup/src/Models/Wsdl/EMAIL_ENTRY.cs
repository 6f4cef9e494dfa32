namespace EasySetup.Models.Wsdl {
    using System;
    using System.Xml.Serialization;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.42")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.cydalio.com/ws/km-wsdl/setting/device_setting")]
    [System.ComponentModel.TypeConverterAttribute(typeof(System.ComponentModel.ExpandableObjectConverter))]
    public class EMAIL_ENTRY {
        
        /// <remarks/>
        public string subject {
            get;
            set;
        }
        
        /// <remarks/>
        public string body {
            get;
            set;
        }
        
        /// <remarks/>
        public string body2 {
            get;
            set;
        }
        
        /// <remarks/>
        public string body3 {
            get;
            set;
        }
        
        /// <remarks/>
        public EMAIL_SELECT_INFORMATION_TYPE information_select {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool information_selectSpecified {
            get;
            set;
        }
    }
}
