using DriverDistributor.Common.ViewModels;

namespace DriverDistributor.Common.Messages
{
    /// <summary>
    /// Announces the device (model) chosen for the task.
    /// </summary>
    public class SelectedDeviceMessage
    {
        public DeviceViewModel Device { get; }

        public SelectedDeviceMessage(DeviceViewModel device)
        {
            Device = device;
        }
    }
}
