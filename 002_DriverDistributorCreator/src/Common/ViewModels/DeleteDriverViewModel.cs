using GalaSoft.MvvmLight;

namespace DriverDistributor.Common.ViewModels
{
    /// <summary>
    /// Registered and exposed by the program's locator for its configuration screens; it has no
    /// member of its own yet.
    /// </summary>
    public class DeleteDriverViewModel : ViewModelBase
    {
    }
}
