namespace EasySetup.Models.Wsdl.AuthenticationAuthorizationService {
    
    /// <remarks>
    /// The schema is not in the repo; only the values the program names are listed.
    /// </remarks>
    public enum RESULT_CODE_TYPE {
        
        SUCCESS,
        ALL_GET_COMPLETE,
        INTERNAL_ERROR,
        INVALID_VALUE_ERROR,
        TRIAL_MODE_NOT_SUPPORTED_ERROR,
    }
}
