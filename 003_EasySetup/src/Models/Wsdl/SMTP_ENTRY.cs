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
    public class SMTP_ENTRY {
        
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
        public int smtp_port_number {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool smtp_port_numberSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string smtp_server_name {
            get;
            set;
        }
        
        /// <remarks/>
        public int smtp_server_timeout {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool smtp_server_timeoutSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public SMTP_AUTHENTICATION_PROTOCOL_TYPE authentication_protocol {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authentication_protocolSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public SMTP_AUTHENTICATE_AS_TYPE authenticate_as {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authenticate_asSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string login_user_name {
            get;
            set;
        }
        
        /// <remarks/>
        public string login_password {
            get;
            set;
        }
        
        /// <remarks/>
        public int pop_before_smtp_timeout {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool pop_before_smtp_timeoutSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public SMTP_MESSAGE_SETTING_ENTRY send_message_setting {
            get;
            set;
        }
        
        /// <remarks/>
        public EMAIL_DOMAIN_RESTRICTION_TYPE domain_restriction_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool domain_restriction_modeSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("domain_name")]
        public string[] domain_name {
            get;
            set;
        }
        
        /// <remarks/>
        public SSL_ENCRYPTION_TYPE smtps_protocol_mode {
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool smtps_protocol_modeSpecified {
            get;
            set;
        }
    }
}
