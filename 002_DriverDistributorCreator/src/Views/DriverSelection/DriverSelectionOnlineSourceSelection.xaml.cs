/*
 * Code-behind for the online source step of driver selection. It does nothing beyond loading its
 * markup.
 */
using Serilog;
using System.Windows.Controls;
using DriverDistributor.Common.Models;

namespace DriverDistributor.Creator.Views.DriverSelection
{
    /// <summary>
    /// Interaction logic for DriverSelectionOnlineSourceSelection.xaml
    /// </summary>
    public partial class DriverSelectionOnlineSourceSelection : UserControl
    {
        public DriverSelectionOnlineSourceSelection()
        {
            InitializeComponent();
        }
    }
}
