/*
 * Shows the end-of-setup summary. On construction it listens for the installation result,
 * announces completion, and pulls the selected device and the Wi-Fi status from the messenger. The
 * installed icon changes only when the result message arrives.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Messages;
using EasySetup.Models;
using Serilog;

namespace EasySetup.ViewModels;

public partial class SetupCompleteViewModel : ObservableRecipient
{
    #region Properties and Fields

    [ObservableProperty]
    private Device _deviceInfo = new();

    [ObservableProperty]
    private bool _isInstalledIcon = false;

    [ObservableProperty]
    private bool _isConnectedToWifiIcon = false;

    [ObservableProperty]
    private bool _installationWithFailure = false;

    #endregion

    public SetupCompleteViewModel()
    {
        RegisterMessages();
        Log.Information("Setup Complete");
    }

    private void RegisterMessages()
    {
        // Messages for the selected device details
        WeakReferenceMessenger.Default.Register<SetupCompleteViewModel, InstallationCompleteWithFailureMessage>(this, static (r, m) => r.HandleInstallationCompleteWithFailureMessage(m));
        // The result handler is registered just before this send, so it is already in place for
        // any result message sent while this one is handled.
        WeakReferenceMessenger.Default.Send<SetupCompleteMessage>();
        DeviceInfo = WeakReferenceMessenger.Default.Send<SelectedDeviceRequestMessage>();

        try
        {
            // Converting the request to bool throws InvalidOperationException if no recipient
            // replied, for example after NetworkSetupViewModel dropped its status handler. In that
            // case the icon stays off.
            IsConnectedToWifiIcon = WeakReferenceMessenger.Default.Send<WifiStatusRequestMessage>();
        }
        catch (InvalidOperationException ex)
        {
            Log.Debug($"Error in retrieving WifiStatusRequestMessage: {ex.Message}");
            IsConnectedToWifiIcon = false;
        }
    }

    private void HandleInstallationCompleteWithFailureMessage(InstallationCompleteWithFailureMessage message)
    {
        // Value is inverted, and GetIconSummaryItems then copies the result. Value true gives
        // InstallationWithFailure and IsInstalledIcon both false, and Value false makes both true.
        InstallationWithFailure = !message.Value;
        GetIconSummaryItems();
    }

    [RelayCommand]
    public void CloseWindow()
        => WeakReferenceMessenger.Default.Send<CloseWindowMessage>();

    public void GetIconSummaryItems()
    {
        IsInstalledIcon = InstallationWithFailure;
        Log.Debug($"GetIconSummaryItems HandleInstallationCompleteWithFailureMessage: {IsInstalledIcon}");
    }
}
