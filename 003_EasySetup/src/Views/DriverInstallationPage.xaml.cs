using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for DriverInstallationPage.xaml
    /// </summary>
    public partial class DriverInstallationPage : Page
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DriverInstallationPage()
        {
            // Loads the XAML; the Device card and toggleSwitch fields exist only after this call.
            InitializeComponent();
        }
    }
}
