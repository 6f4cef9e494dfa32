using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EasySetup.Models.Wifisetup;
using AuthenticationAuthorizationService = EasySetup.Models.Wsdl.AuthenticationAuthorizationService;

namespace EasySetup.Services;

public interface IWifiSettingService
{
    string CurrentSSIDFromPC { get; set; }

    string CurrentSSIDProfileFromPC { get; set; }

    /// <summary>
    /// DeviceIPAddress and DeviceDefaultPassword are nullable; the other string properties are
    /// declared non-null.
    /// </summary>
    string? DeviceIPAddress { get; set; }

    string DeviceWifiDirectSSID { get; set; }

    string DeviceWifiDirectPassword { get; set; }

    string DeviceWifiDirectIPAddress { get; set; }

    string? DeviceDefaultPassword { get; set; }

    /// <summary>
    /// No setter: callers can change only the list's contents, never swap the list.
    /// </summary>
    List<AccessPoint> AccessPoints { get; }

    AccessPoint CurrentAccessPoint { get; set; }

    Task<string?> FetchWirelessNetworkFromClientPC();

    Task SaveCurrentWifiProfile();

    Task RetrieveWifiDirectIPAddress(bool isWifiDirectIPAddress);

    string GetWifiDirectPasswordViaHash(string wifiMacAddress);

    Task RevertWifiDirectSettings();

    Task UnregisterWifiSetup();

    Task RevertAccessPointOfPCAfterExit();

    Task ConnectWifiProfileToPC(string wifiProfileSSID, string wifiProfilePSK);

    Task<bool> CheckIfStillConnectedToWifiDirect();

    Task<bool> WakeUpDeviceAsync();

    Task<AuthenticationAuthorizationService.AUTHENTICATION_TYPE> GetAuthenticationMethodFromDevice();

    /// <summary>
    /// Takes and returns the AuthenticationAuthorizationService types, not
    /// EasySetup.Models.Wsdl.AUTHENTICATION_TYPE.
    /// </summary>
    Task<AuthenticationAuthorizationService.RESULT_CODE_TYPE> LoginDeviceViaManualInput(AuthenticationAuthorizationService.AUTHENTICATION_TYPE authenticationType);

    Task<AuthenticationAuthorizationService.ON_OFF_TYPE> GetWifiStatus();

    Task TurnONWiFi();

    Task<bool> GenerateAPListOfDevice();

    Task DoManualSetup(string ssid, string networkSecurity, string encryption);

    Task<bool> ConnectUserSelectedWifiAccessPoint();

    Task<bool> AutomaticWifiSetupViaPCWifiAP(CancellationToken ct);

    Task<string> GetProposalSettingFromDevice();

    Task<string> CancelDirectWifiSetting(bool cancelWifiEasySetupMode);
}
