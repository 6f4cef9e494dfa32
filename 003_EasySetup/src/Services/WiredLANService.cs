using System.Threading.Tasks;

namespace EasySetup.Services;

/// <summary>
/// Holds the device address and the PC's Wi-Fi profile for setup over a wired LAN.
/// </summary>
public class WiredLANService : IWiredLANService
{
    public string CurrentSSIDProfileFromPC { get; set; } = string.Empty;

    public string DeviceIPAddress { get; set; } = string.Empty;

    public async Task UnregisterWiredLANSetup()
    {
        await Task.Run(() =>
        {
            CurrentSSIDProfileFromPC = string.Empty;
            DeviceIPAddress = string.Empty;
        });
    }
}
