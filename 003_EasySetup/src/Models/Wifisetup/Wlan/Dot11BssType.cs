namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// DOT11_BSS_TYPE of wlanapi.
    /// </summary>
    public enum Dot11BssType : uint
    {
        Infrastructure = 1,
        Independent = 2,
        Any = 3
    }
}
