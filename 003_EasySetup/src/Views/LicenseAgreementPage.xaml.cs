using EasySetup.Services;
using EasySetup.ViewModels;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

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
            // A RichTextBox has no bindable RTF property, so the licence text is loaded whenever the
            // view model gives a new one.
            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is LicenseAgreementViewModel viewModel)
                {
                    viewModel.PropertyChanged += (sender, args) =>
                    {
                        if (args.PropertyName == nameof(LicenseAgreementViewModel.LicenseFilePath))
                        {
                            ShowLicense(viewModel.LicenseFilePath);
                        }
                    };
                    ShowLicense(viewModel.LicenseFilePath);
                }
            };
        }

        private void SelectLanguageCmb_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            (DataContext as LicenseAgreementViewModel)?.ChangeRuntimeLanguageCommand.Execute(null);
        }

        private void ShowLicense(string? rtfText)
        {
            if (string.IsNullOrEmpty(rtfText)) return;
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(rtfText));
            new TextRange(LicenseText.Document.ContentStart, LicenseText.Document.ContentEnd).Load(stream, DataFormats.Rtf);
        }

    }
}
