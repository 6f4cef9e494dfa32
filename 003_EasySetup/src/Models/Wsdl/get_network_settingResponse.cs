namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class get_network_settingResponse {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.RESULT_CODE_TYPE result {
            // Only the result code is modelled; no setting data is kept here.
            get;
            set;
        }
    }
}
