namespace EasySetup.Models;

public enum ConnectionType
{
    /// <summary>
    /// Display texts come from Resource through the LocalizedDescription attribute.
    /// </summary>
    [LocalizedDescription(nameof(Localization.Resource.LAN))]
    LAN,
    [LocalizedDescription(nameof(Localization.Resource.WIFI_DIRECT))]
    WIFIDIRECT
}
