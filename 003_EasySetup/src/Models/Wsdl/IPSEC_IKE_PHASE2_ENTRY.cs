namespace EasySetup.Models.Wsdl {
    
    /// <remarks>
    /// Device SOAP schema type. The schema is not in the repo and no code reads or sets its
    /// fields, so none are listed.
    /// </remarks>
    public class IPSEC_IKE_PHASE2_ENTRY {
    }
}
