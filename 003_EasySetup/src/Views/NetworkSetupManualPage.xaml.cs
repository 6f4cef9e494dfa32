using CommunityToolkit.Mvvm.Input;
using EasySetup.Services;
using EasySetup.ViewModels;
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for NetworkSetupManualPage.xaml
    /// </summary>
    public partial class NetworkSetupManualPage : Page
    {
        /// <summary>
        /// Manual Wi-Fi step. The code-behind loads the XAML and passes the password, which cannot
        /// be bound, to the view model.
        /// </summary>
        public NetworkSetupManualPage()
        {
            InitializeComponent();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is NetworkSetupManualViewModel viewModel)
            {
                viewModel.Password = passwordBox.Password;
            }
        }
    }
}
