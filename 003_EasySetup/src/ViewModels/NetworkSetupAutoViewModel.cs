using System;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Messages;
using EasySetup.Services;
using EasySetup.Views;
using MaterialDesignThemes.Wpf;
using Serilog;
using AuthenticationAuthorizationService = EasySetup.Models.Wsdl.AuthenticationAuthorizationService;

namespace EasySetup.ViewModels;

/// <summary>
/// Automatic Wi-Fi setup: the device is set to the access point this PC is on, with the key of
/// the PC's saved profile (StartNetworkSetupViaPCWifiAPMessage).
/// </summary>
public partial class NetworkSetupAutoViewModel : ObservableRecipient
{
    #region Services

    private readonly INavigationService _navigationService;
    private readonly IWifiSettingService _wifiSettingService;

    #endregion

    #region Properties and Fields

    [ObservableProperty]
    private string _currentWIFIConnection = string.Empty;

    [ObservableProperty]
    private bool _isLoading = false;

    [ObservableProperty]
    private bool _isErrorState = false;

    [ObservableProperty]
    private bool _wifiSetupStatus = false;

    /// <summary>
    /// The device's own text about the setting it was sent (get_direct_wifi_action_information).
    /// </summary>
    [ObservableProperty]
    private string _messageFromDevice = string.Empty;

    private CancellationTokenSource _cancellationSource = new();

    #endregion

    public NetworkSetupAutoViewModel(INavigationService navigationService, IWifiSettingService wifiSettingService)
    {
        RegisterMessengers();
        _navigationService = navigationService;
        _wifiSettingService = wifiSettingService;
    }

    #region Navigation and Command

    /// <summary>
    /// Reaches the device, logs in and turns its wireless LAN on, then sends it the PC's access
    /// point. Run again by Retry.
    /// </summary>
    [RelayCommand]
    public async Task StartAutoSetup()
    {
        IsLoading = true;
        IsErrorState = false;
        _cancellationSource = new CancellationTokenSource();
        CurrentWIFIConnection = _wifiSettingService.CurrentSSIDFromPC;

        try
        {
            WifiSetupStatus = await ConnectToDevice(_wifiSettingService) && await _wifiSettingService.AutomaticWifiSetupViaPCWifiAP(_cancellationSource.Token);
            if (WifiSetupStatus)
            {
                MessageFromDevice = await _wifiSettingService.GetProposalSettingFromDevice();
            }
        }
        catch (Exception ex)
        {
            // A device that does not answer in the expected form leaves the setup failed.
            Log.Error("Error in automatic Wi-Fi setup: " + ex.Message);
            WifiSetupStatus = false;
        }

        IsLoading = false;
        IsErrorState = !WifiSetupStatus && !_cancellationSource.IsCancellationRequested;
    }

    [RelayCommand]
    public void GoNext()
    {
        _navigationService.NavigateTo(typeof(DriverInstallationViewModel), "DriverInstallationStep");
    }

    [RelayCommand]
    public void GoBack()
    {
        _navigationService.NavigateBack(null);
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    /// <summary>
    /// Stops the setup, takes the device out of Wi-Fi easy setup and goes back to the device list:
    /// back to the network setup page, whose CancelWifiEasySetupMessage handler goes back again.
    /// </summary>
    [RelayCommand]
    public async Task Cancel()
    {
        _cancellationSource.Cancel();
        await _wifiSettingService.CancelDirectWifiSetting(false);
        GoBack();
        WeakReferenceMessenger.Default.Send(new CancelWifiEasySetupMessage());
    }

    #endregion

    #region Utils

    /// <summary>
    /// A Wi-Fi Direct device is reached on its own network (the PC joins it, and the device is
    /// the DHCP server); then the device must answer. Its wireless LAN is switched with
    /// set_network_setting, which needs a login. The manual setup page connects the same way.
    /// </summary>
    internal static async Task<bool> ConnectToDevice(IWifiSettingService wifiSettingService)
    {
        if (!string.IsNullOrEmpty(wifiSettingService.DeviceWifiDirectSSID))
        {
            await wifiSettingService.ConnectWifiProfileToPC(wifiSettingService.DeviceWifiDirectSSID, wifiSettingService.DeviceWifiDirectPassword);
            // Until the PC is on the device's network, the DHCP server is the access point's.
            while (!await wifiSettingService.CheckIfStillConnectedToWifiDirect())
            {
                await Task.Delay(500);
            }
            await wifiSettingService.RetrieveWifiDirectIPAddress(true);
            wifiSettingService.DeviceIPAddress = wifiSettingService.DeviceWifiDirectIPAddress;
        }

        if (!await wifiSettingService.WakeUpDeviceAsync() || !await LoginToDevice(wifiSettingService))
        {
            return false;
        }

        if (await wifiSettingService.GetWifiStatus() == AuthenticationAuthorizationService.ON_OFF_TYPE.OFF)
        {
            await wifiSettingService.TurnONWiFi();
        }
        return true;
    }

    /// <summary>
    /// Asks for the device's administrator password (UserLoginDialog) until the login succeeds;
    /// false when the dialog is cancelled.
    /// </summary>
    private static async Task<bool> LoginToDevice(IWifiSettingService wifiSettingService)
    {
        var authenticationType = await wifiSettingService.GetAuthenticationMethodFromDevice();
        var result = AuthenticationAuthorizationService.RESULT_CODE_TYPE.INVALID_VALUE_ERROR;
        while (result != AuthenticationAuthorizationService.RESULT_CODE_TYPE.SUCCESS)
        {
            var password = await DialogHost.Show(new UserLoginDialog(), "MainDialog");
            if (password == null)
            {
                return false;
            }
            wifiSettingService.DeviceDefaultPassword = (string)password;
            result = await wifiSettingService.LoginDeviceViaManualInput(authenticationType);
        }
        return true;
    }

    #endregion

    #region Messengers

    public void RegisterMessengers()
    {
        WeakReferenceMessenger.Default.Register<NetworkSetupAutoViewModel, StartNetworkSetupViaPCWifiAPMessage>(this, async static (r, _) => await r.StartAutoSetup());

        // Answers in place of the network setup page, which stops answering when it sends the user here.
        WeakReferenceMessenger.Default.Register<NetworkSetupAutoViewModel, WifiStatusRequestMessage>(this, static (r, m) => m.Reply(r.WifiSetupStatus));
    }

    #endregion
}
