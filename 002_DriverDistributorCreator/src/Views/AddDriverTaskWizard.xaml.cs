using System.Windows.Controls;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for AddDriverTaskWizard.xaml
    /// </summary>
    public partial class AddDriverTaskWizard : UserControl
    {
        /// <summary>
        /// Only loads the markup from AddDriverTaskWizard.xaml; nothing else is set up here.
        /// </summary>
        public AddDriverTaskWizard()
        {
            InitializeComponent();
        }
    }
}
