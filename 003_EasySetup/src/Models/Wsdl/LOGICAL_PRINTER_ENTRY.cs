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
    public class LOGICAL_PRINTER_ENTRY {
        
        /// <remarks/>
        public int port_number {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool port_numberSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE bi_directional_printing_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool bi_directional_printing_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string start_of_job_string {
            get;
            set;
        }
        
        /// <remarks/>
        public string end_of_job_string {
            get;
            set;
        }
    }
}
