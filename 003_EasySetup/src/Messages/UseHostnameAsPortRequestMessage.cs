using CommunityToolkit.Mvvm.Messaging.Messages;

namespace EasySetup.Messages;

/// <summary>
/// Asks whether the host name is used as the printer port.
/// </summary>
public class UseHostnameAsPortRequestMessage : RequestMessage<bool>
{
}
