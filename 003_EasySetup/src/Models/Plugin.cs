using System.Collections.Generic;

namespace EasySetup.Models;

/// <summary>
/// A driver plug-in read from a package's dat and str files.
/// </summary>
public class Plugin
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Parameter { get; set; } = string.Empty;
    public string LanguageCode { get; set; } = string.Empty;
    public List<string> File { get; set; } = new();
    public List<string> Models { get; set; } = new();
}
