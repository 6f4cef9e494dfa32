namespace EasySetup.Services;

public interface IPortManagerService
{
    /// <summary>
    /// isSNMPDisabled is optional and is false unless given.
    /// </summary>
    bool AddNetworkPort(string ipAddress, bool isSNMPDisabled = false);
}
