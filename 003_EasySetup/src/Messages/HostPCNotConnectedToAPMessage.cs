namespace EasySetup.Messages;

/// <summary>
/// Tells that the PC is on no access point, so one has to be chosen.
/// </summary>
public class HostPCNotConnectedToAPMessage
{
}
