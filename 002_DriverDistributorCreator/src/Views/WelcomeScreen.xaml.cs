using System.Windows.Controls;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for WelcomeScreen.xaml
    /// </summary>
    public partial class WelcomeScreen : UserControl
    {
        /// <summary>
        /// Only loads the markup from WelcomeScreen.xaml; nothing else is set up here.
        /// </summary>
        public WelcomeScreen()
        {
            InitializeComponent();
        }
    }
}
