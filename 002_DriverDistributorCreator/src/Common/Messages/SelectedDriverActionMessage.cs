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

        /// <summary>
        /// AddSource, Next and Init are wizard steps (they start the online catalogue fetch), not task actions.
        /// </summary>
        public bool IsWizardStep => Action == DriverAction.AddSource || Action == DriverAction.Next || Action == DriverAction.Init;
    }
}
