namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class get_wifi_access_point_informationResponse {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.RESULT_CODE_TYPE result {
            // Only the result code is modelled; access point details have no property here.
            get;
            set;
        }
    }
}
