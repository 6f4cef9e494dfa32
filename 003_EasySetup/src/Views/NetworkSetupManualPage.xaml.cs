using CommunityToolkit.Mvvm.Input;
using EasySetup.Services;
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
        /// Manual Wi-Fi step. The code-behind only loads the XAML, nothing else.
        /// </summary>
        public NetworkSetupManualPage()
        {
            InitializeComponent();
        }
    }
}
