namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class get_wifi_access_point_informationRequest {
        
        /// <remarks/>
        public int enumeration {
            // No Specified flag, so it is always sent, as 0 when not set.
            get;
            set;
        }
    }
}
