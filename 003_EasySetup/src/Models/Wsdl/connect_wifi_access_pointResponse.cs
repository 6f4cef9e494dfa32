namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class connect_wifi_access_pointResponse {
        
        /// <remarks/>
        public int id {
            // Stays 0 until set; unlike the other responses here, it has no result field.
            get;
            set;
        }
    }
}
