using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using EasySetup.Localization;
using EasySetup.Messages;
using EasySetup.Services;
using Serilog;

namespace EasySetup.ViewModels;

/// <summary>
/// Manual Wi-Fi setup: network name, authentication, encryption and password of the access point
/// the device is to join, filled from the access point chosen on the list when there is one.
/// </summary>
public partial class NetworkSetupManualViewModel : ObservableRecipient
{
    #region Services

    private readonly INavigationService _navigationService;
    private readonly IWifiSettingService _wifiSettingService;

    #endregion

    #region Properties and Fields

    [ObservableProperty]
    private string _networkName = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private string _selectedNetworkAuthentication = "WPA2-PSK";

    [ObservableProperty]
    private string _selectedEncryption = "AES";

    [ObservableProperty]
    private bool _isLoading = false;

    [ObservableProperty]
    private bool _isErrorState = false;

    [ObservableProperty]
    private bool _wifiSetupStatus = false;

    [ObservableProperty]
    private string _messageFromDevice = string.Empty;

    /// <summary>
    /// Keys are the texts WifiSettingService reads (DoManualSetup, the set_direct_wifi_setting
    /// request); values are display text.
    /// </summary>
    public List<KeyValuePair<string, string>> NetworkAuthentications
    {
        get => new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("Open", Resource.OPEN),
            new KeyValuePair<string, string>("WPA2-PSK", Resource.WPA2_PSK),
            new KeyValuePair<string, string>("WPA2/WPA-PSK", Resource.WPA2_WPA_PSK),
            new KeyValuePair<string, string>("WPA3-SAE", Resource.WPA3_SAE),
            new KeyValuePair<string, string>("WPA3-SAE/WPA2-PSK", Resource.WPA3_SAE_WPA2_PSK)
        };
    }

    public List<KeyValuePair<string, string>> Encryptions
    {
        get => new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("AES", Resource.AES),
            new KeyValuePair<string, string>("Auto", Resource.AUTO)
        };
    }

    #endregion

    public NetworkSetupManualViewModel(INavigationService navigationService, IWifiSettingService wifiSettingService)
    {
        _navigationService = navigationService;
        _wifiSettingService = wifiSettingService;
        RegisterMessengers();

        // The access point chosen on the list; its texts are kept only when they are ones this
        // page offers (an open or WEP network reads "Open").
        var accessPoint = _wifiSettingService.CurrentAccessPoint;
        NetworkName = accessPoint.SSID;
        if (!string.IsNullOrEmpty(accessPoint.SSID))
        {
            SelectedNetworkAuthentication = NetworkAuthentications.Any(a => a.Key == accessPoint.NetworkAuthenticationText) ? accessPoint.NetworkAuthenticationText : "Open";
            SelectedEncryption = accessPoint.EncryptionText == "AES" ? "AES" : "Auto";
        }
    }

    #region Navigation and Command

    /// <summary>
    /// Sets the access point from the fields and sends it to the device.
    /// </summary>
    [RelayCommand]
    public async Task Connect()
    {
        IsLoading = true;
        IsErrorState = false;

        await _wifiSettingService.DoManualSetup(NetworkName, SelectedNetworkAuthentication, SelectedEncryption);
        _wifiSettingService.CurrentAccessPoint.PreSharedKey = Password;

        try
        {
            WifiSetupStatus = await NetworkSetupAutoViewModel.ConnectToDevice(_wifiSettingService) && await _wifiSettingService.ConnectUserSelectedWifiAccessPoint();
            if (WifiSetupStatus)
            {
                MessageFromDevice = await _wifiSettingService.GetProposalSettingFromDevice();
            }
        }
        catch (Exception ex)
        {
            // A device that does not answer in the expected form leaves the setup failed.
            Log.Error("Error in manual Wi-Fi setup: " + ex.Message);
            WifiSetupStatus = false;
        }

        IsLoading = false;
        IsErrorState = !WifiSetupStatus;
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

    #endregion

    #region Messengers

    public void RegisterMessengers()
    {
        // Answers in place of the network setup page, which stops answering when it sends the user on.
        WeakReferenceMessenger.Default.Register<NetworkSetupManualViewModel, WifiStatusRequestMessage>(this, static (r, m) => m.Reply(r.WifiSetupStatus));
    }

    #endregion
}
