/*
 * Code-behind for the generation progress page. It only loads the page's markup.
 */
using System.Windows.Controls;

namespace DriverDistributor.Creator.Views.Generator
{
    /// <summary>
    /// Interaction logic for GenerateProgress.xaml
    /// </summary>
    public partial class GenerateProgress : UserControl
    {
        public GenerateProgress()
        {
            InitializeComponent();
        }
    }
}
