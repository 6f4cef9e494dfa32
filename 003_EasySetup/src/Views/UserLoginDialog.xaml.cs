using System.Windows;
using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for UserLoginDialog.xaml
    /// </summary>
    public partial class UserLoginDialog : UserControl
    {
        /// <summary>
        /// Login dialog. The code-behind only loads the XAML.
        /// </summary>
        public UserLoginDialog()
        {
            InitializeComponent();
        }
    }
}
