namespace EasySetup.Models.Wsdl.AuthenticationAuthorizationService {
    
    /// <remarks>
    /// The schema is not in the repo and no code names a value of this type, so its values are
    /// not listed.
    /// </remarks>
    public enum ENCODE_TYPE {
    }
}
