namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public class cancel_direct_wifi_settingRequest {
        
        /// <remarks/>
        public WIFI_OPERATION_KIND_TYPE operation_kind {
            // No Specified flag, so the kind is always sent; unset means WIFI_EASY_SETUP.
            get;
            set;
        }
    }
}
