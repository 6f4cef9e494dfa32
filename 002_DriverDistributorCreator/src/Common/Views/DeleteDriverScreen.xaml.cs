using System.Windows.Controls;

namespace DriverDistributor.Common.Views
{
    /// <summary>
    /// Interaction logic for DeleteDriverScreen.xaml
    /// </summary>
    public partial class DeleteDriverScreen : UserControl
    {
        public DeleteDriverScreen()
        {
            InitializeComponent();
        }
    }
}
