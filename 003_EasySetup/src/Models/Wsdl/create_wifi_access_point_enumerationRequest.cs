namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class create_wifi_access_point_enumerationRequest {
        
        /// <remarks/>
        public int number {
            // No Specified flag, so number is always sent, as 0 when not set.
            get;
            set;
        }
    }
}
