using CommunityToolkit.Mvvm.Messaging.Messages;

namespace EasySetup.Messages;

/// <summary>
/// Asks whether the device was set up on Wi-Fi.
/// </summary>
public class WifiStatusRequestMessage : RequestMessage<bool>
{
}
