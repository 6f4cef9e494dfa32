using MaterialDesignThemes.Wpf;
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
        /// Device login dialog. The dialog's result is the password entered (null when cancelled),
        /// since a PasswordBox's password cannot be bound.
        /// </summary>
        public UserLoginDialog()
        {
            InitializeComponent();
        }

        private void Login_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.Close("MainDialog", PB_LoginPassword.Password);
        }
    }
}
