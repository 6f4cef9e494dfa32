namespace EasySetup.Models.Wsdl {
    
    /// <remarks/>
    public enum WEP_KEY_INDEX_TYPE {
        
        /// <summary>
        /// INDEX_0 is the default; wep_key_indexSpecified decides whether any index is sent.
        /// </summary>
        INDEX_0,
        INDEX_1,
        INDEX_2,
        INDEX_3,
    }
}
