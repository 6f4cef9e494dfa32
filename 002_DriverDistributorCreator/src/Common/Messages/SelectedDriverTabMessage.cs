namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Announces the driver source tab that is shown.
    /// </summary>
    public class SelectedDriverTabMessage
    {
        public Tabs Tab { get; }

        public SelectedDriverTabMessage(Tabs tab)
        {
            Tab = tab;
        }
    }
}
