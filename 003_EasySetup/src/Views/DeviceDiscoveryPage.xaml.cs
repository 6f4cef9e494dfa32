using EasySetup.Messages;
using EasySetup.Models;
using EasySetup.Services;
using EasySetup.UserControls;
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
    }
}
