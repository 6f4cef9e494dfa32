using DriverDistributor.Common.Models;

namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Hands the settings of the task being edited to the configuration screens.
    /// </summary>
    public class SelectedSettingsMessage
    {
        public DriverTaskSettings Settings { get; }

        public SelectedSettingsMessage(DriverTaskSettings settings)
        {
            Settings = settings;
        }
    }
}
