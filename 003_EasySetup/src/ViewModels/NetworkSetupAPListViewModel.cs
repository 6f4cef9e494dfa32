using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Localization;
using EasySetup.Messages;
using EasySetup.Models;
using EasySetup.Models.Wifisetup;
using EasySetup.Services;
using EasySetup.Utils;

namespace EasySetup.ViewModels;

/// <summary>
/// Access-point list: the networks this PC sees, one of which the device is to join. Reached from
/// the network setup page ("use other network", StartAPScanningMessage) or straight from the
/// device list when the PC is on no access point (HostPCNotConnectedToAPMessage).
/// </summary>
public partial class NetworkSetupAPListViewModel : ObservableRecipient
{
    #region Services

    private readonly INavigationService _navigationService;
    private readonly IWifiSettingService _wifiSettingService;
    private readonly IWiredLANService _wiredLANService;

    #endregion

    #region Properties and Fields

    public ObservableCollection<AccessPoint> AccessPoints { get; } = new();

    [ObservableProperty]
    private AccessPoint? _selectedAccessPoint;

    [ObservableProperty]
    private bool _isLoading = false;

    [ObservableProperty]
    private bool _isErrorState = false;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Skipping is offered only when the page was reached from the device list.
    /// </summary>
    [ObservableProperty]
    private bool _isSkipVisible = false;

    private bool _isHostPCNotConnectedToAP = false;

    #endregion

    public NetworkSetupAPListViewModel(INavigationService navigationService, IWifiSettingService wifiSettingService, IWiredLANService wiredLANService)
    {
        RegisterMessengers();
        _navigationService = navigationService;
        _wifiSettingService = wifiSettingService;
        _wiredLANService = wiredLANService;
    }

    #region Navigation and Command

    /// <summary>
    /// Scans the networks around this PC; the strongest come first. A failed scan means the PC's
    /// Wi-Fi is off.
    /// </summary>
    [RelayCommand]
    public async Task ScanAccessPoints()
    {
        IsLoading = true;
        IsErrorState = false;
        AccessPoints.Clear();

        bool isScanned = await _wifiSettingService.GenerateAPListOfDevice();
        foreach (AccessPoint accessPoint in _wifiSettingService.AccessPoints.OrderByDescending(a => a.RSSI))
        {
            AccessPoints.Add(accessPoint);
        }

        IsLoading = false;
        if (!isScanned || AccessPoints.Count == 0)
        {
            ErrorMessage = isScanned ? Resource.ERR_NOACCESSPOINT : Resource.ERR_TURNONWIFI;
            IsErrorState = true;
        }
    }

    /// <summary>
    /// The chosen access point becomes the one the device is set to; its password is asked on
    /// the manual page.
    /// </summary>
    [RelayCommand]
    public void GoNext()
    {
        _wifiSettingService.CurrentAccessPoint = SelectedAccessPoint ?? new AccessPoint();
        _navigationService.NavigateTo(typeof(NetworkSetupManualViewModel), null);
    }

    /// <summary>
    /// A network that is not in the list (e.g. a hidden SSID) is entered by hand.
    /// </summary>
    [RelayCommand]
    public void GoManualSetup()
    {
        SelectedAccessPoint = null;
        GoNext();
    }

    [RelayCommand]
    public void GoSkip()
    {
        _navigationService.NavigateTo(typeof(DriverInstallationViewModel), "DriverInstallationStep");
    }

    [RelayCommand]
    public async Task GoBack()
    {
        // From the device list the network step is left, so the device's settings are dropped as
        // the network setup page does on its way back.
        if (_isHostPCNotConnectedToAP)
        {
            await _wifiSettingService.UnregisterWifiSetup();
            await _wiredLANService.UnregisterWiredLANSetup();
        }
        _navigationService.NavigateBack(_isHostPCNotConnectedToAP ? "Back" : null);
        WeakReferenceMessenger.Default.UnregisterAll(this);
    }

    #endregion

    #region Utils

    /// <summary>
    /// The network setup page was skipped, so the device's Wi-Fi Direct network or address is set
    /// here as that page does.
    /// </summary>
    private async Task HandleHostPCNotConnectedToAPMessage()
    {
        _isHostPCNotConnectedToAP = true;
        IsSkipVisible = true;

        Device deviceSelected = WeakReferenceMessenger.Default.Send<SelectedDeviceRequestMessage>();
        if (deviceSelected.ConnectionType.Contains(Resource.WIFI_DIRECT))
        {
            _wifiSettingService.DeviceWifiDirectSSID = deviceSelected.Address;
            _wifiSettingService.DeviceWifiDirectPassword = _wifiSettingService.GetWifiDirectPasswordViaHash(deviceSelected.MacAddress);
        }
        else
        {
            _wifiSettingService.DeviceIPAddress = IPAddressUtil.WrapIP(deviceSelected.Address, false);
            _wiredLANService.DeviceIPAddress = IPAddressUtil.WrapIP(deviceSelected.Address, false);
        }

        await ScanAccessPoints();
    }

    #endregion

    #region Messengers

    public void RegisterMessengers()
    {
        WeakReferenceMessenger.Default.Register<NetworkSetupAPListViewModel, StartAPScanningMessage>(this, async static (r, _) => await r.ScanAccessPoints());

        WeakReferenceMessenger.Default.Register<NetworkSetupAPListViewModel, HostPCNotConnectedToAPMessage>(this, async static (r, _) => await r.HandleHostPCNotConnectedToAPMessage());
    }

    #endregion
}
