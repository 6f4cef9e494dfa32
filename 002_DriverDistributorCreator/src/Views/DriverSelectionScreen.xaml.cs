using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using DriverDistributor.Common.Models;
using DriverDistributor.Common.Services;
using Serilog;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for DriverSelectionScreen.xaml
    /// </summary>
    public partial class DriverSelectionScreen : UserControl
    {
        /// <summary>
        /// Only loads the markup from DriverSelectionScreen.xaml.
        /// </summary>
        public DriverSelectionScreen()
        {
            InitializeComponent();
        }
    }
}
