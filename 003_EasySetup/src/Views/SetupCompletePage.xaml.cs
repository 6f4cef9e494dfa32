using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for SetupCompletePage.xaml
    /// </summary>
    public partial class SetupCompletePage : Page
    {
        /// <summary>
        /// Completion summary step. The code-behind only loads the XAML.
        /// </summary>
        public SetupCompletePage()
        {

            InitializeComponent();
        }
    }
}
