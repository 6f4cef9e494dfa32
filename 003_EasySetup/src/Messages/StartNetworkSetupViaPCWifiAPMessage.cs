namespace EasySetup.Messages;

/// <summary>
/// Starts the automatic Wi-Fi setup through the access point of the PC.
/// </summary>
public class StartNetworkSetupViaPCWifiAPMessage
{
}
