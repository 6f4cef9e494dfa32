namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// DOT11_AUTH_ALGORITHM of wlanapi (the values the program names).
    /// </summary>
    public enum Dot11AuthAlgorithm : uint
    {
        IEEE80211_Open = 1,
        WPA = 3,
        WPA_PSK = 4,
        RSNA = 6,
        RSNA_PSK = 7,
        WPA3 = 8,
        WPA3_SAE = 9
    }
}
