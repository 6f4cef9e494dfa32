/*
 * Code-behind for the INF source step of driver selection. It does nothing beyond loading its
 * markup.
 */
using System.Windows.Controls;

namespace DriverDistributor.Creator.Views.DriverSelection
{
    /// <summary>
    /// Interaction logic for DriverSelectionINFSourceSelection.xaml
    /// </summary>
    public partial class DriverSelectionINFSourceSelection : UserControl
    {
        public DriverSelectionINFSourceSelection()
        {
            InitializeComponent();
        }
    }
}
