using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Messages;

namespace EasySetup.Utils;

public static class MessagingUtil
{
    /// <summary>
    /// Shows a notice in the main window's snackbar.
    /// </summary>
    public static void ShowMessage(string message)
    {
        WeakReferenceMessenger.Default.Send(new PopupMessage(message));
    }
}
