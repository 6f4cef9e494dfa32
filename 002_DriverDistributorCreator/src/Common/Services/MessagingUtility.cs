using DriverDistributor.Common.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace DriverDistributor.Common.Services
{
    public static class MessagingUtility
    {
        /// <summary>
        /// Shows the text in the main window's snackbar.
        /// </summary>
        public static void ShowMessage(string message)
        {
            Messenger.Default.Send(new PopupMessage(message));
        }
    }
}
