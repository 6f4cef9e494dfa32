namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class check_wifi_access_point_link_statusRequest {
        
        /// <remarks/>
        public int id {
            // Written only while idSpecified is true, whatever its value, zero included.
            get;
            set;
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool idSpecified {
            get;
            set;
        }
    }
}
