using System.Threading.Tasks;

namespace EasySetup.Services;

public interface IWifiSettingService
{
    string CurrentSSIDFromPC { get; set; }

    string CurrentSSIDProfileFromPC { get; set; }

    string? DeviceIPAddress { get; set; }

    string DeviceWifiDirectSSID { get; set; }

    string DeviceWifiDirectPassword { get; set; }

    Task<string?> FetchWirelessNetworkFromClientPC();

    Task SaveCurrentWifiProfile();

    Task RetrieveWifiDirectIPAddress(bool isWifiDirectIPAddress);

    string GetWifiDirectPasswordViaHash(string wifiMacAddress);

    Task RevertWifiDirectSettings();

    Task UnregisterWifiSetup();

    Task RevertAccessPointOfPCAfterExit();
}
