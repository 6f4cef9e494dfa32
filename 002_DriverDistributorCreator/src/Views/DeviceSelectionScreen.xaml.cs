/*
 * Code-behind for the device selection screen. It only loads the screen's markup.
 */
using System.Windows.Controls;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for DeviceSelectionScreen.xaml
    /// </summary>
    public partial class DeviceSelectionScreen : UserControl
    {
        public DeviceSelectionScreen()
        {
            InitializeComponent();
        }
    }
}
