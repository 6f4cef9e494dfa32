namespace EasySetup.Models;

public enum InstallationStatus
{
    /// <summary>
    /// The only member, and also the default (zero) value.
    /// </summary>
    [LocalizedDescription(nameof(Localization.Resource.INSTALLED))]
    INSTALLED
}
