using GalaSoft.MvvmLight;

namespace DriverDistributor.Common.ViewModels.DriverSettings
{
    /// <summary>
    /// Registered and exposed by the program's locator for the driver settings screens; it has no
    /// member of its own yet.
    /// </summary>
    public class DriverSettingsViewModel : ViewModelBase
    {
    }
}
