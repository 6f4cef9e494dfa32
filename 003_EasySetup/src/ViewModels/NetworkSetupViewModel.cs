/*
 * Drives the network setup step for the device picked earlier. The constructor asks the messenger
 * for the selected device and registers handlers. A later StartNetworkSetupMessage copies that
 * device's Wi-Fi Direct credentials or IP address into the Wi-Fi and wired LAN services. Each
 * command that leaves the step also decides what this instance will answer to
 * WifiStatusRequestMessage afterwards: its own status, false, or nothing. Going back or cancelling
 * unregisters both services' setup and all of this instance's messenger handlers.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Messages;
using EasySetup.Models;
using EasySetup.Services;
using EasySetup.Utils;

namespace EasySetup.ViewModels;

public partial class NetworkSetupViewModel : ObservableRecipient
{
    #region Services

    private readonly INavigationService _navigationService;
    private readonly IWifiSettingService _wifiSettingService;
    private readonly IWiredLANService _wiredLANService;

    #endregion

    #region Properties and Fields

    [ObservableProperty]
    private Device _deviceSelected = new();

    [ObservableProperty]
    private bool _isSkipVisible = true;

    [ObservableProperty]
    private string _currentWIFIConnection = string.Empty;

    [ObservableProperty]
    private bool _wifiSetupStatus = false;
    #endregion

    public NetworkSetupViewModel(INavigationService navigationService, IWifiSettingService wifiSettingService, IWiredLANService wiredLANService)
    {
        // RegisterMessengers runs before the services are assigned. It only uses the messenger,
        // and its handlers touch the services only when a message arrives later.
        RegisterMessengers();
        _navigationService = navigationService;
        _wifiSettingService = wifiSettingService;
        _wiredLANService = wiredLANService;
    }

    #region Navigation and Command

    [RelayCommand]
    public void GoSkip()
    {
        // The old handler has to be removed first, because registering the same message type twice
        // for one recipient throws. From now on, status requests get false.
        WeakReferenceMessenger.Default.Unregister<WifiStatusRequestMessage>(this);
        WeakReferenceMessenger.Default.Register<NetworkSetupViewModel, WifiStatusRequestMessage>(this, (r, m) => m.Reply(false));

        _navigationService.NavigateTo(typeof(DriverInstallationViewModel), "DriverInstallationStep");
        Serilog.Log.Debug("Skipping Page");
    }

    [RelayCommand]
    public async Task GoBack()
    {
        await _wifiSettingService.RevertWifiDirectSettings();
        await _wifiSettingService.UnregisterWifiSetup();
        await _wiredLANService.UnregisterWiredLANSetup();
        _navigationService.NavigateBack("Back");
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    [RelayCommand]
    public async Task GoUseOtherNetwork()
    {
        // Once its handler is removed, this instance no longer answers Wi-Fi status requests, so a
        // later request gets no reply unless another recipient answers.
        WeakReferenceMessenger.Default.Unregister<WifiStatusRequestMessage>(this);
        _navigationService.NavigateTo(typeof(NetworkSetupAPListViewModel), null);

        WeakReferenceMessenger.Default.Send(new StartAPScanningMessage());
    }

    [RelayCommand]
    public async Task GoAutoSetup()
    {
        WeakReferenceMessenger.Default.Unregister<WifiStatusRequestMessage>(this);
        _navigationService.NavigateTo(typeof(NetworkSetupAutoViewModel), null);

        WeakReferenceMessenger.Default.Send(new StartNetworkSetupViaPCWifiAPMessage());
    }

    #endregion

    #region Utils

    private void GetCurrentWIFIConnection()
        => CurrentWIFIConnection = _wifiSettingService.CurrentSSIDFromPC;

    private void HandleNetworkSetupMessage()
    {
        Serilog.Log.Debug($"Device ConnectionType: {DeviceSelected.ConnectionType}");
        
        // Wi-Fi Direct is recognised by finding the localized WIFI_DIRECT text inside
        // ConnectionType. In that case the device Address becomes the SSID, the password is
        // derived from the MAC address, and skipping is hidden.
        if(DeviceSelected.ConnectionType.Contains(Localization.Resource.WIFI_DIRECT))
        {
            IsSkipVisible = false;

            _wifiSettingService.DeviceWifiDirectSSID = DeviceSelected.Address;
            _wifiSettingService.DeviceWifiDirectPassword = _wifiSettingService.GetWifiDirectPasswordViaHash(DeviceSelected.MacAddress);
        }
        else
        {
            // For any other connection type, Address is treated as an IP and wrapped once per
            // service, and both services get the same value.
            _wifiSettingService.DeviceIPAddress = IPAddressUtil.WrapIP(DeviceSelected.Address, false);
            _wiredLANService.DeviceIPAddress = IPAddressUtil.WrapIP(DeviceSelected.Address, false);
        }

        GetCurrentWIFIConnection();
    }

    /// <summary>
    /// Runs on CancelWifiEasySetupMessage. Unlike GoBack, it does not revert the Wi-Fi Direct
    /// settings, and it restarts discovery only after this instance has dropped all its handlers.
    /// </summary>
    private async Task GoBackAndRefreshDeviceList()
    {
        await _wifiSettingService.UnregisterWifiSetup();
        await _wiredLANService.UnregisterWiredLANSetup();
        _navigationService.NavigateBack("Back");
        WeakReferenceMessenger.Default.UnregisterAll(this);
        WeakReferenceMessenger.Default.Send<StartDiscoveryMessage>();
    }

    #endregion

    #region Messengers

    public void RegisterMessengers()
    {
        // Request message about selected device
        DeviceSelected = WeakReferenceMessenger.Default.Send<SelectedDeviceRequestMessage>();

        // Register message about device network IP
        WeakReferenceMessenger.Default.Register<NetworkSetupViewModel, StartNetworkSetupMessage>(this, static (r, _) => r.HandleNetworkSetupMessage());

        // Register message for Wi-Fi setup cancellation
        WeakReferenceMessenger.Default.Register<NetworkSetupViewModel, CancelWifiEasySetupMessage>(this, async static (r, _) => await r.GoBackAndRefreshDeviceList());

        // WifiSetupStatus is read when a request arrives, not at registration. GoSkip replaces
        // this handler with one that always answers false.
        WeakReferenceMessenger.Default.Register<NetworkSetupViewModel, WifiStatusRequestMessage>(this, (r, m) => m.Reply(WifiSetupStatus));
    }

    #endregion
}
