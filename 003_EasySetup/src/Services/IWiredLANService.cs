using System.Threading.Tasks;

namespace EasySetup.Services;

public interface IWiredLANService
{
    string CurrentSSIDProfileFromPC { get; set; }

    /// <summary>
    /// Unlike in IWifiSettingService, DeviceIPAddress here is declared non-nullable.
    /// </summary>
    string DeviceIPAddress { get; set; }

    Task UnregisterWiredLANSetup();
}
