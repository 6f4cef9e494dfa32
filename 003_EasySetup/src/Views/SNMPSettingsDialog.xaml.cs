using EasySetup.Models;
using EasySetup.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for SNMPSettingsDialog.xaml
    /// </summary>
    public partial class SNMPSettingsDialog : UserControl
    {
        /// <summary>
        /// SNMP settings dialog. The code-behind loads the XAML and passes the text and password
        /// changes, which have no command of their own, to the view model.
        /// </summary>
        public SNMPSettingsDialog()
        {
            InitializeComponent();
        }

        private SNMPSettingsViewModel? ViewModel => DataContext as SNMPSettingsViewModel;

        private void ReadCommunity_TextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel?.ReadCommunityTextChangedCommand.Execute(null);
        }

        private void Username_TextChanged(object sender, TextChangedEventArgs e)
        {
            ViewModel?.UsernameTextChangedCommand.Execute(null);
        }

        // A PasswordBox's password cannot be bound, so it is copied to the view model here.
        private void PB_SNMPAuthenticationPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null) return;
            ViewModel.AuthenticationPassword = PB_SNMPAuthenticationPassword.Password;
            ViewModel.AuthenticationPasswordChangedCommand.Execute(PB_SNMPAuthenticationPassword);
        }

        private void PB_SNMPEncryptionPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (ViewModel is null) return;
            ViewModel.PrivacyPassword = PB_SNMPEncryptionPassword.Password;
            ViewModel.PrivacyPasswordChangedCommand.Execute(PB_SNMPEncryptionPassword);
        }
    }
}
