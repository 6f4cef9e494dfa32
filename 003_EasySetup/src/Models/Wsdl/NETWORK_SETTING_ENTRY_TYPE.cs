namespace EasySetup.Models.Wsdl {
    
    /// <remarks>
    /// The schema is not in the repo; only the value the program names is listed.
    /// </remarks>
    public enum NETWORK_SETTING_ENTRY_TYPE {
        
        WIRELESS_LAN,
    }
}
