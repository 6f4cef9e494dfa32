namespace EasySetup.Models.Wsdl.AuthenticationAuthorizationService {
    
    /// <remarks/>
    public class USERTOKEN_ENTRY {
        
        /// <remarks/>
        public ENCODE_TYPE encode {
            // With no encodeSpecified flag, encode is always written; a null token is left out.
            get;
            set;
        }
        
        /// <remarks/>
        public string token {
            get;
            set;
        }
    }
}
