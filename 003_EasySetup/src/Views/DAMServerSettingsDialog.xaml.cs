using System.Windows;
using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for DAMServerSettingsDialog.xaml
    /// </summary>
    public partial class DAMServerSettingsDialog : UserControl
    {
        /// <summary>
        /// The constructor of the user control
        /// </summary>
        public DAMServerSettingsDialog()
        {
            // Loads the XAML; ServerSelectionComboBox is null until this runs.
            InitializeComponent();
        }
    }
}
