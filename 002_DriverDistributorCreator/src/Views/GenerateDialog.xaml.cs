using System.Windows.Controls;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for GenerateDialog.xaml
    /// </summary>
    public partial class GenerateDialog : UserControl
    {
        /// <summary>
        /// Only loads the markup from GenerateDialog.xaml; nothing else is set up here.
        /// </summary>
        public GenerateDialog()
        {
            this.InitializeComponent();
        }
    }
}
