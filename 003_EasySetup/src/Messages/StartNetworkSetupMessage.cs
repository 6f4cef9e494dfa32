namespace EasySetup.Messages;

/// <summary>
/// Starts network setup for the selected device.
/// </summary>
public class StartNetworkSetupMessage
{
}
