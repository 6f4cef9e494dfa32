/*
 * Holds one component's name, series, Japanese flag, package path and extracted-package path as
 * settable properties.
 */
namespace EasySetup.Services;

public class DownloadLocation
{
    public string ComponentName { get; set; }
    public string Series { get; set; }
    public bool IsJapanese { get; set; }
    public string PackageLocation { get; set; }
    public string ExtractedPackage { get; set; }
}
