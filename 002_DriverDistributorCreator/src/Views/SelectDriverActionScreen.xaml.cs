/*
 * Code-behind for the screen where a driver action is chosen. It does nothing beyond loading its
 * markup.
 */
using System.Windows.Controls;
using DriverDistributor.Common.Models;

namespace DriverDistributor.Creator.Views
{
    /// <summary>
    /// Interaction logic for SelectDriverActionScreen.xaml
    /// </summary>
    public partial class SelectDriverActionScreen : UserControl
    {
        public SelectDriverActionScreen()
        {
            InitializeComponent();
        }
    }
}
