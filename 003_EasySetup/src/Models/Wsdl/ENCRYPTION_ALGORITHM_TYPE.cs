namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public enum ENCRYPTION_ALGORITHM_TYPE {
        
        /// <summary>
        /// AUTO is the first member, so an unset encryption field sends AUTO.
        /// </summary>
        AUTO,
        AES,
    }
}
