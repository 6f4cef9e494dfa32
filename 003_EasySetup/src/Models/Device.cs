namespace EasySetup.Models;

/// <summary>
/// A printer model from the data service, or a device found on the network or over Wi-Fi Direct.
/// </summary>
public class Device
{
    public string Name { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string HostName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Image { get; set; } = string.Empty;
    public string TempImage { get; set; } = string.Empty;
    public string Series { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string SNMPVersion { get; set; } = string.Empty;
    /// <summary>
    /// The description text of a <see cref="Models.ConnectionType"/> value.
    /// </summary>
    public string ConnectionType { get; set; } = string.Empty;
    public string ConnectionTypeImage { get; set; } = string.Empty;
    public bool IsWifiSupported { get; set; }
    public bool IsNetwork { get; set; }
    public bool IsJapanese { get; set; }
    public bool IsEasySetupSupported { get; set; }
    public bool IsRWASupported { get; set; }
    public DeviceType Type { get; set; }
}
