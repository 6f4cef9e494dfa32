using EasySetup.Models;
using System.Windows;
using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for SNMPSettingsDialog.xaml
    /// </summary>
    public partial class SNMPSettingsDialog : UserControl
    {
        /// <summary>
        /// SNMP settings dialog. The code-behind only loads the XAML.
        /// </summary>
        public SNMPSettingsDialog()
        {
            InitializeComponent();
        }
    }
}
