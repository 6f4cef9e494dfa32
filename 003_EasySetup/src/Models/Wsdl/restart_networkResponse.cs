namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class restart_networkResponse {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.RESULT_CODE_TYPE result {
            // Only the result code of this reply is modelled.
            get;
            set;
        }
    }
}
