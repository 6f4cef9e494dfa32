namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class create_wifi_access_point_enumerationResponse {
        
        /// <remarks/>
        public AuthenticationAuthorizationService.RESULT_CODE_TYPE result {
            get;
            set;
        }
        
        /// <remarks/>
        public int enumeration {
            // Stays 0 unless set; no flag tells 0 apart from absent.
            get;
            set;
        }
    }
}
