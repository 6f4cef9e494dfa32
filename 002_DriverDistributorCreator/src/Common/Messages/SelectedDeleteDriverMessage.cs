namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Hands the filter of the delete task being edited to the delete-driver screen.
    /// </summary>
    public class SelectedDeleteDriverMessage
    {
        public string FilterType { get; }

        public string FilterValue { get; }

        public SelectedDeleteDriverMessage(string filterType, string filterValue)
        {
            FilterType = filterType;
            FilterValue = filterValue;
        }
    }
}
