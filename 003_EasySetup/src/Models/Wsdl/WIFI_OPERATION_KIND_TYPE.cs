namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public enum WIFI_OPERATION_KIND_TYPE {
        
        /// <summary>
        /// WIFI_EASY_SETUP is the first member, so an unset operation_kind sends it.
        /// </summary>
        WIFI_EASY_SETUP,
        WIFI_EASY_END,
    }
}
