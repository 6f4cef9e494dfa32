namespace EasySetup.Models.Wsdl.AuthenticationAuthorizationService {
    
    /// <remarks>
    /// The schema is not in the repo; only the value the program names is listed.
    /// </remarks>
    public enum AUTHENTICATION_TYPE {
        
        LOCAL_AUTHENTICATION,
    }
}
