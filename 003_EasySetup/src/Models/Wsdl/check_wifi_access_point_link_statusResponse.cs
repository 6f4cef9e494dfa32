namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class check_wifi_access_point_link_statusResponse {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.RESULT_CODE_TYPE result {
            // The result type comes from the AuthenticationAuthorizationService namespace, as in
            // the other responses.
            get;
            set;
        }
        
        /// <remarks/>
        public LINK_STATUS_TYPE link_status {
            get;
            set;
        }
    }
}
