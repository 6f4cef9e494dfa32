namespace EasySetup.Messages;

/// <summary>
/// Cancels the Wi-Fi setup and goes back to the device list.
/// </summary>
public class CancelWifiEasySetupMessage
{
}
