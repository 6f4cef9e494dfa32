using System.Windows.Controls;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for DeleteDialog.xaml
    /// </summary>
    public partial class DeleteDialog : UserControl
    {
        /// <summary>
        /// Only loads the markup from DeleteDialog.xaml; nothing else is set up here.
        /// </summary>
        public DeleteDialog()
        {
            this.InitializeComponent();
        }
    }
}
