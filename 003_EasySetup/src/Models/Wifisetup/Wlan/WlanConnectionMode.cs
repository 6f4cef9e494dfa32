namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// WLAN_CONNECTION_MODE of wlanapi (the values the program names).
    /// </summary>
    public enum WlanConnectionMode : uint
    {
        Profile = 0
    }
}
