namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// A short notice for the snackbar of the main window.
    /// </summary>
    public class PopupMessage
    {
        public string Message { get; }

        public PopupMessage(string message)
        {
            Message = message;
        }
    }
}
