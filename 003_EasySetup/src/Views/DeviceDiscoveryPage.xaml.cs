using EasySetup.Messages;
using EasySetup.Models;
using EasySetup.Services;
using EasySetup.UserControls;
using EasySetup.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for DeviceDiscoveryPage.xaml
    /// </summary>
    public partial class DeviceDiscoveryPage : Page
    {
        /// <summary>
        /// Constructor for DeviceDiscoveryPage
        /// </summary>
        public DeviceDiscoveryPage()
        {
            // Builds the progress panel, search box and item list from XAML; they are null before
            // this call.
            InitializeComponent();
        }

        private void SearchBox_Searching(object sender, RoutedEventArgs e)
        {
            // Asked like a command-bound control does: CanExecute first, then Execute.
            var command = ((DeviceDiscoveryViewModel)DataContext).SearchingDevicesCommand;
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        private void SearchBox_CancelSearch(object sender, RoutedEventArgs e)
        {
            ((DeviceDiscoveryViewModel)DataContext).CancelSearchCommand.Execute(null);
        }
    }
}
