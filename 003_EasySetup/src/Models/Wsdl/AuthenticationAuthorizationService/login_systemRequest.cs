namespace EasySetup.Models.Wsdl.AuthenticationAuthorizationService {
    
    /// <remarks/>
    public class login_systemRequest {
        
        /// <remarks/>
        public AUTHENTICATION_TYPE authentication_method {
            // Written only while authentication_methodSpecified is true; the flag itself is
            // [XmlIgnore] and never sent.
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool authentication_methodSpecified {
            get;
            set;
        }
        
        /// <remarks/>
        public string userid {
            get;
            set;
        }
        
        /// <remarks/>
        public string password {
            get;
            set;
        }
    }
}
