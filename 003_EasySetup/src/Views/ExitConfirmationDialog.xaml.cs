using System.Windows;
using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for ExitConfirmationDialog.xaml
    /// </summary>
    public partial class ExitConfirmationDialog : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ExitConfirmationDialog()
        {
            // Loads the dialog's XAML; it must run before the control is shown.
            InitializeComponent();
        }


     

    }
}
