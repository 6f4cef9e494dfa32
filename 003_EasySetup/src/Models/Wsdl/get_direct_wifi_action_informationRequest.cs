namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class get_direct_wifi_action_informationRequest {
        
        /// <remarks/>
        public WIFI_OPERATION_KIND_TYPE operation_kind {
            get;
            set;
        }
        
        /// <remarks/>
        public LANGUAGE_TYPE language {
            // Always sent; an unset language goes out as ARABIC, the first member.
            get;
            set;
        }
    }
}
