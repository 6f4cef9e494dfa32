using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for NetworkSetupAutoPage.xaml
    /// </summary>
    public partial class NetworkSetupAutoPage : Page
    {
        /// <summary>
        /// Automatic Wi-Fi step. The code-behind only loads the XAML.
        /// </summary>
        public NetworkSetupAutoPage()
        {
            InitializeComponent();
        }
    }
}
