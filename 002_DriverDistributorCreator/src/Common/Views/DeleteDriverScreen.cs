using System.Windows.Controls;

namespace DriverDistributor.Common.Views
{
    /// <summary>
    /// Shared screen the task list opens in the main dialog host to edit a task; its view (and the
    /// view model that closes the dialog with the edited DriverTask) is not written yet, so the
    /// dialog opens empty.
    /// </summary>
    public class DeleteDriverScreen : UserControl
    {
    }
}
