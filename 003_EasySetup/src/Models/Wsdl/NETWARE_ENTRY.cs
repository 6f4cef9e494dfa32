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
    public class NETWARE_ENTRY {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE protocol_mode {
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
        public AuthenticationAuthorizationService.ON_OFF_TYPE bindery_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool bindery_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public NETWARE_FRAME_TYPE frame_type {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool frame_typeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string file_server {
            get;
            set;
        }
        
        /// <remarks/>
        public string nds_tree {
            get;
            set;
        }
        
        /// <remarks/>
        public string nds_context {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE print_server_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool print_server_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string print_server_name {
            get;
            set;
        }
        
        /// <remarks/>
        public int queue_polling_interval {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool queue_polling_intervalSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string password {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE remote_printer_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool remote_printer_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string remote_printer_name {
            get;
            set;
        }
        
        /// <remarks/>
        public int job_timeout {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool job_timeoutSpecified {
            get;
            set;
        }
    }
}
