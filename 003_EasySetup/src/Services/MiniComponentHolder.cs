/*
 * Mutable record of one printer's name, driver, port, hardware id and version, filled through the
 * constructor or the properties.
 */
namespace EasySetup.Services;

public class MiniComponentHolder
{
    public string PrinterName { get; set; }
    public string DriverName { get; set; }
    public string Port { get; set; }
    public string HardwareId { get; set; }
    public string Version { get; set; }

    public MiniComponentHolder(string printerName, string driverName, string port, string hardwareId, string version)
    {
        PrinterName = printerName;
        DriverName = driverName;
        Port = port;
        HardwareId = hardwareId;
        Version = version;
    }

    /// <summary>
    /// Chains to the full constructor, so every property starts as an empty string rather than
    /// null.
    /// </summary>
    public MiniComponentHolder() : this("", "", "", "", "") { }
}
