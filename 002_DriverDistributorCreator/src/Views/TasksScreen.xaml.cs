using System.Windows.Controls;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for TasksScreen.xaml
    /// </summary>
    public partial class TasksScreen : UserControl
    {
        /// <summary>
        /// Only loads the markup from TasksScreen.xaml; nothing else is set up here.
        /// </summary>
        public TasksScreen()
        {
            InitializeComponent();
        }
    }
}
