namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public enum AUTHENTICATION_TYPE {
        
        /// <summary>
        /// Member names are the element text; an unset field holds the first member, OPEN.
        /// </summary>
        OPEN,
        WPA2_PERSONAL,
        WPA_WPA2_PERSONAL,
        WPA3_PERSONAL,
        WPA3_WPA2_PERSONAL,
    }
}
