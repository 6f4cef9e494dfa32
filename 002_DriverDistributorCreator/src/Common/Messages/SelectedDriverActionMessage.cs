using DriverDistributor.Common.Models;

namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Announces the action of the task being added or edited.
    /// </summary>
    public class SelectedDriverActionMessage
    {
        public DriverAction Action { get; }

        public SelectedDriverActionMessage(DriverAction action)
        {
            Action = action;
        }
    }
}
