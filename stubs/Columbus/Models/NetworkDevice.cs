// Stand-in for the Columbus SNMP discovery library (not in the repo): what discovery reports of one device.
namespace Columbus.Models;

public class NetworkDevice
{
    public string IPAddress { get; set; } = string.Empty;

    public string HostName { get; set; } = string.Empty;

    public string ModelName { get; set; } = string.Empty;

    public string SerialNumber { get; set; } = string.Empty;

    public bool IsWifiSupported { get; set; }
}
