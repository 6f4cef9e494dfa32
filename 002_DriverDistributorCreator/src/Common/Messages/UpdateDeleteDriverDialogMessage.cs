namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Sets the title of the delete-driver dialog and whether it edits an existing task.
    /// </summary>
    public class UpdateDeleteDriverDialogMessage
    {
        public string Title { get; }

        public bool IsEditing { get; }

        public UpdateDeleteDriverDialogMessage(string title, bool isEditing)
        {
            Title = title;
            IsEditing = isEditing;
        }
    }
}
