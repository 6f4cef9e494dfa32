namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Sets the title of the configuration dialog and whether it edits an existing task.
    /// </summary>
    public class UpdateDriverConfigDialogMessage
    {
        public string Title { get; }

        public bool IsEditing { get; }

        public UpdateDriverConfigDialogMessage(string title) : this(title, false)
        {
        }

        public UpdateDriverConfigDialogMessage(string title, bool isEditing)
        {
            Title = title;
            IsEditing = isEditing;
        }
    }
}
