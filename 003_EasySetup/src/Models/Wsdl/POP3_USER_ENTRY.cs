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
    public class POP3_USER_ENTRY {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE enable_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool enable_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string mail_address {
            get;
            set;
        }
        
        /// <remarks/>
        public string server_name {
            get;
            set;
        }
        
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
        public int timeout {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool timeoutSpecified {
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
        public AuthenticationAuthorizationService.ON_OFF_TYPE apop_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool apop_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("delete_e-mail_after_retrieval")]
        public AuthenticationAuthorizationService.ON_OFF_TYPE delete_email_after_retrieval {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool delete_email_after_retrievalSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("e-mail_size_limit")]
        public int email_size_limit {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool email_size_limitSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public AuthenticationAuthorizationService.ON_OFF_TYPE cover_page_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool cover_page_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public SSL_ENCRYPTION_TYPE pops_protocol_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool pops_protocol_modeSpecified {
            get;
            set;
        }
    }
}
