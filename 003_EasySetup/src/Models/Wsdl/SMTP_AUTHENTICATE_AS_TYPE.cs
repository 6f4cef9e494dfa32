namespace EasySetup.Models.Wsdl {
    
    /// <remarks>
    /// Device SOAP schema type. The schema is not in the repo and no code names a value of this
    /// type, so its values are not listed.
    /// </remarks>
    public enum SMTP_AUTHENTICATE_AS_TYPE {
    }
}
