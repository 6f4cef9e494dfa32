/*
 * Hosts the setup wizard's step indicators and responds to messenger messages by advancing,
 * rewinding, enabling or disabling Stepper controls, which it finds by Tag in the logical tree.
 * Visited steps are kept on a stack whose top is the current step. Going back pops that step and
 * replays the one beneath it. Closing is blocked until setup completes or the user confirms exit
 * in a dialog, and a confirmed exit reverts the PC's access point setting before the window really
 * closes.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using EasySetup.Messages;
using EasySetup.Services;
using EasySetup.ViewModels;
using MaterialDesignThemes.Wpf;
using EasySetup.UserControls;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace EasySetup.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Steps in visit order, with the current step on top.
        /// </summary>
        private readonly Stack<Stepper> _steppers = new();

        /// <summary>
        /// Stays false until a SetupCompleteMessage arrives or exit is confirmed; until then every
        /// close attempt is cancelled and asks for confirmation.
        /// </summary>
        private bool isSetupCompleted = false;

        public MainWindow()
        {
            InitializeComponent();
            // Receivers are registered before the first navigation, so any step message sent
            // during it still reaches this window.
            RegisterReceivers();
            DataContext = Ioc.Default.GetService<MainViewModel>();

            var navigationService = Ioc.Default.GetService<INavigationService>()!;
            navigationService.NavigateTo(typeof(LicenseAgreementViewModel), "LicenseAgreementStep");
       }

        public void RegisterReceivers()
        {
            // The messenger holds the window weakly, and each handler gets it as r instead of
            // capturing this.
            WeakReferenceMessenger.Default.Register<MainWindow, ChangeStepMessage>(this, (r, m) => r.HandleChangeStepMessage(m));
            WeakReferenceMessenger.Default.Register<MainWindow, DisableStepMessage>(this, (r, m) => r.HandleDisableStepMessage(m));
            WeakReferenceMessenger.Default.Register<MainWindow, EnableStepMessage>(this, (r, m) => r.HandleEnableStepMessage(m));
            WeakReferenceMessenger.Default.Register<MainWindow, CloseWindowMessage>(this, (r, m) => r.HandleCloseWindowMessage());
            WeakReferenceMessenger.Default.Register<MainWindow, SetupCompleteMessage>(this, (r, m) => r.HandleSetupCompleteMessage());
        }

        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!isSetupCompleted)
            {
                // The close has to be cancelled before the first await, because the event's
                // outcome is fixed once control returns; a confirmed exit calls Close again later.
                e.Cancel = true;
                var view = new ExitConfirmationDialog
                {
                    DataContext = new ExitConfirmationViewModel()
                };

                try
                {
                    var result = await DialogHost.Show(view, "MainDialog");
                    // A null dialog result leaves the window open.
                    if (result != null)
                    {
                        var wifiSettingService = Ioc.Default.GetService<IWifiSettingService>()!;
                        await wifiSettingService.RevertAccessPointOfPCAfterExit();

                        // This is set before Close so that the Closing event it triggers skips the
                        // dialog and lets the window close.
                        isSetupCompleted = true;
                        Close();
                    }

                }
                catch (Exception ex)
                {
                    // Errors from the dialog or the revert are only logged, and the window stays
                    // open because this close was already cancelled.
                    Log.Debug(ex.Message);
                }
            }
        }

        private async void HandleChangeStepMessage(ChangeStepMessage message)
        {
            if (String.IsNullOrEmpty(message.Step))
            { return; }
            if (message.IsBack)
            {
                // With fewer than two steps, popping would leave no step to return to.
                if (_steppers.Count < 2) { return; }
                // For a stack [A, B, C], C is popped and gets BackStartEvent, then after 100 ms B
                // gets BackStopEvent and becomes current.
                _steppers.Pop().RaiseEvent(new RoutedEventArgs(Stepper.BackStartEvent));
                await Task.Delay(100);
                _steppers.Peek().RaiseEvent(new RoutedEventArgs(Stepper.BackStopEvent));
            }
            else
            {
                var step = FindStepper(message.Step);
                if (step is null) return;
                // On the first step there is no previous stepper to stop.
                if (_steppers.Count > 0)
                {
                    var previousStepper = _steppers.Peek();
                    previousStepper.RaiseEvent(new RoutedEventArgs(Stepper.StopEvent));
                    await Task.Delay(100);
                }
                step.RaiseEvent(new RoutedEventArgs(Stepper.StartEvent));
                // The last step is stopped right away, since no later step will ever stop it.
                if (step.IsLast) { step.RaiseEvent(new RoutedEventArgs(Stepper.StopEvent));}
                // Revisiting a step pushes it again, so the stack can hold the same Stepper more
                // than once.
                _steppers.Push(step);
            }
        }

        private void HandleDisableStepMessage(DisableStepMessage message)
        {
            if (String.IsNullOrEmpty(message.Step)) { return; }
            var step = FindStepper(message.Step);
            // Messages naming an unknown step are ignored.
            if (step is null) return;
            step.IsEnabled = false;
        }

        private void HandleEnableStepMessage(EnableStepMessage message)
        {
            if (String.IsNullOrEmpty(message.Step)) { return; }
            var step = FindStepper(message.Step);
            if (step is null) return;
            step.IsEnabled = true;
        }

        private void HandleCloseWindowMessage()
        {
            Log.Information("Close Window");
            Close();
        }
        private void HandleSetupCompleteMessage()
        {
            isSetupCompleted = true;

            Log.Information($"isSetupCompleted: {isSetupCompleted}");
        }

        /// <summary>
        /// Walks the whole logical tree on every call and returns the first Stepper whose Tag
        /// equals the name, or null if none matches.
        /// </summary>
        private Stepper? FindStepper(string name)
        {
            var children = FindLogicalChildren<Stepper>(this).ToList();
            if (!children.Any()) { return null; }

            return children.FirstOrDefault(stepper => stepper.Tag.Equals(name));
        }

        /// <summary>
        /// Depth-first, yielding each match before its descendants. A null root yields an empty
        /// sequence rather than null.
        /// </summary>
        private IEnumerable<T>? FindLogicalChildren<T>(DependencyObject? depObj) where T : DependencyObject
        {
            if (depObj is not null)
            {
                foreach (object rawChild in LogicalTreeHelper.GetChildren(depObj))
                {
                    if (rawChild is DependencyObject child)
                    {
                        if (child is T)
                        {
                            yield return (T)child;
                        }

                        // The search also descends into matching children, so Steppers nested
                        // inside other Steppers are found as well.
                        foreach (T childOfChild in FindLogicalChildren<T>(child)!)
                        {
                            yield return childOfChild;
                        }
                    }
                }
            }
        }

    }
}
