using EasySetup.Services;
using System.Windows.Controls;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for LicenseAgreementPage.xaml
    /// </summary>
    public partial class LicenseAgreementPage : Page
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public LicenseAgreementPage()
        {
            // Loads the XAML; PageContent and SelectLanguageCmb can be used only after this call.
            InitializeComponent();
        }

      

    }
}
