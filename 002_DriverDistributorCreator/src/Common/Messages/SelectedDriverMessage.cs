using DriverDistributor.Common.Models;

namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Announces the driver chosen for the task.
    /// </summary>
    public class SelectedDriverMessage
    {
        public Driver Driver { get; }

        public SelectedDriverMessage(Driver driver)
        {
            Driver = driver;
        }
    }
}
