namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// DOT11_CIPHER_ALGORITHM of wlanapi (the values the program names).
    /// </summary>
    public enum Dot11CipherAlgorithm : uint
    {
        None = 0x00,
        TKIP = 0x02,
        CCMP = 0x04,
        WEP = 0x101
    }
}
