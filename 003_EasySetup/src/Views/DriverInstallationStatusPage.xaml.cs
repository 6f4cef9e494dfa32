using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for DriverInstallationStatusPage.xaml
    /// </summary>
    public partial class DriverInstallationStatusPage : Page
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DriverInstallationStatusPage()
        {
            // Loads the XAML; InstallingStatus and the toggle switch fields are null before this
            // call.
            InitializeComponent();
        }
    }
}
