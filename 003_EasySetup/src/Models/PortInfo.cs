namespace EasySetup.Models;

/// <summary>
/// Both properties start empty rather than null.
/// </summary>
public class PortInfo
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
