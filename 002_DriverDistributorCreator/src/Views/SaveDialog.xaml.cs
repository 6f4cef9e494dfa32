using System.Windows.Controls;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for SaveDialog.xaml
    /// </summary>
    public partial class SaveDialog : UserControl
    {
        /// <summary>
        /// Only loads the markup from SaveDialog.xaml; nothing else is set up here.
        /// </summary>
        public SaveDialog()
        {
            InitializeComponent();
        }
    }
}
