namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public enum WIRELESS_LAN_SECURITY_TYPE {
        
        /// <summary>
        /// OPEN is the default; member names are sent as element text unchanged.
        /// </summary>
        OPEN,
        WEP,
        WPA2_WPA_PSK_TKIP_AES,
        WPA2_WPA_PSK_AES,
        WPA2_PSK_AES,
        WPA2_WPA_EAP_TKIP_AES,
        WPA2_WPA_EAP_AES,
        WPA2_EAP_AES,
        WPA3_SAE_AES,
        WPA3_WPA2_SAE_PSK_AES,
    }
}
