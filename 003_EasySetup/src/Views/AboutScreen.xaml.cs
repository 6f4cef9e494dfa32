/*
 * An about dialog that sets the application's main window as its owner and removes its own window
 * icon once the native window source is initialized.
 */
using System;
using System.Windows;
using EasySetup.Utils;
using WPFLocalizeExtension.Engine;

namespace EasySetup.Views;

/// <summary>
///     Interaction logic for AboutScreen.xaml
/// </summary>
public partial class AboutScreen : Window
{
    #region constructors

    public AboutScreen()
    {
        InitializeComponent();
        Owner = Application.Current.MainWindow;
    }

    #endregion

    #region event-handler

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        // Run here rather than in the constructor because the native window handle only exists
        // once the source is initialized.
        IconUtil.RemoveIcon(this);
    }

    #endregion
}
