using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for NetworkSetupPage.xaml
    /// </summary>
    public partial class NetworkSetupPage : Page
    {
        /// <summary>
        /// Network setup step. The code-behind only loads the XAML.
        /// </summary>
        public NetworkSetupPage()
        {
            InitializeComponent();
        }
    }
}
