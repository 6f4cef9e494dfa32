namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class connect_wifi_access_pointRequest {
        
        /// <remarks/>
        public WIFI_ACCESS_POINT_INFORMATION_ENTRY wifi_access_point_information {
            // A null entry writes no element; otherwise its properties become child elements.
            get;
            set;
        }
    }
}
