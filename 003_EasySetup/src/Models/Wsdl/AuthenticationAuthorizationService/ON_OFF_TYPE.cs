namespace EasySetup.Models.Wsdl.AuthenticationAuthorizationService {
    
    /// <remarks/>
    public enum ON_OFF_TYPE {
        
        /// <summary>
        /// ON is the first member, so an unset value reads as ON.
        /// </summary>
        ON,
        OFF,
    }
}
