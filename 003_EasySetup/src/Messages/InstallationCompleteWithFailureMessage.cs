using CommunityToolkit.Mvvm.Messaging.Messages;

namespace EasySetup.Messages;

/// <summary>
/// Sent when installation ends or is skipped.
/// </summary>
public class InstallationCompleteWithFailureMessage : ValueChangedMessage<bool>
{
    public InstallationCompleteWithFailureMessage(bool value) : base(value)
    {
    }
}
