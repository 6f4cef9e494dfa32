using CommunityToolkit.Mvvm.Messaging.Messages;

namespace EasySetup.Messages;

/// <summary>
/// A notice to show in the snackbar.
/// </summary>
public class PopupMessage : ValueChangedMessage<string>
{
    public PopupMessage(string value) : base(value)
    {
    }
}
