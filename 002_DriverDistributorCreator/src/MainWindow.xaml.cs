/*
 * Code-behind for the main window, which loads its markup and, once loaded, moves the window from
 * Minimized to Normal after showing it.
 */
using System;
using System.Windows;
using DriverDistributor.Common.Messages;
using DriverDistributor.Common.Models;
using GalaSoft.MvvmLight.Messaging;
using MaterialDesignThemes.Wpf;

namespace DriverDistributor.Creator
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        public void MainWindowLoaded(object sender, EventArgs e)
        {
            // Showing the window minimized and then setting it to Normal makes it open restored in
            // its normal state.
            WindowState = WindowState.Minimized;
            Show();
            WindowState = WindowState.Normal;
        }
    }
}
