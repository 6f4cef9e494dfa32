using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for NetworkSetupAPListPage.xaml
    /// </summary>
    public partial class NetworkSetupAPListPage : Page
    {
        /// <summary>
        /// Access-point list step. The code-behind only loads the XAML.
        /// </summary>
        public NetworkSetupAPListPage()
        {
            InitializeComponent();
        }
    }
}
