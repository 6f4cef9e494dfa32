namespace EasySetup.Models.Wsdl {
    
    /// <remarks>
    /// The schema is not in the repo; LINKDOWN is the value the program names, LINKUP its counterpart.
    /// </remarks>
    public enum LINK_STATUS_TYPE {
        
        LINKDOWN,
        LINKUP,
    }
}
