using System.Collections.Generic;

namespace EasySetup.Models;

/// <summary>
/// A driver, utility or application package that can be installed for a device.
/// </summary>
public class Component
{
    public string Name { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? EntryPoint { get; set; }
    public string? PackageUrl { get; set; }
    public string? Location { get; set; }
    public string? ConnectionType { get; set; }
    public string? UninstallString { get; set; }
    public string? UninstallStringParameters { get; set; }
    public string? RegistryKeyName { get; set; }
    public ComponentType Type { get; set; }
    public Dictionary<string, string> ConnectionMap { get; set; } = new();
    public bool IsRecommended { get; set; }
    public bool IsArmSupported { get; set; }
    public bool IsJapanese { get; set; }
    public bool IsDuplexSupported { get; set; }
    public Device? Device { get; set; }

    /// <summary>
    /// Printer and scanner packages are drivers.
    /// </summary>
    public bool IsDriver => Type == ComponentType.PRINTER || Type == ComponentType.SCANNER;

    /// <summary>
    /// Utility and application packages are utilities.
    /// </summary>
    public bool IsUtility => Type == ComponentType.UTIL || Type == ComponentType.APP;
}
