using DriverDistributor.Common.Models;

namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Passes the driver picked on a source tab to the driver selection step.
    /// </summary>
    public class InternalSelectedDriverMessage
    {
        public Driver Driver { get; }

        public InternalSelectedDriverMessage(Driver driver)
        {
            Driver = driver;
        }
    }
}
