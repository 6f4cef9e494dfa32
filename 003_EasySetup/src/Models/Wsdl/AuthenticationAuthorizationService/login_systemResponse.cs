namespace EasySetup.Models.Wsdl.AuthenticationAuthorizationService {
    
    /// <remarks/>
    public class login_systemResponse {
        
        /// <remarks/>
        public RESULT_CODE_TYPE result {
            // Only the result code is modelled; other reply elements have no property.
            get;
            set;
        }
    }
}
