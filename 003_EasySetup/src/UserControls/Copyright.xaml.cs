using System.Reflection;
using System.Windows.Input;

using EasySetup.Views;
using EasySetup.Localization;
using System.Windows.Controls;

namespace EasySetup.UserControls;

/// <summary>
/// Interaction logic for Copyright.xaml
/// </summary>
public partial class Copyright : UserControl
{
    public Copyright()
    {
        InitializeComponent();
    }

    private void ShowAboutScreen(object sender, MouseButtonEventArgs e)
    {
        // Puts Resource.VERSION and the entry assembly's version string together with one space
        // between them.
        string version = Resource.VERSION + " " + Assembly.GetEntryAssembly().GetName().Version.ToString();

        AboutScreen about = new AboutScreen
        {
            DataContext = version
        };

        about.ShowDialog();
    }
}
