using System;

namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// Profile flags of wlanapi; no flag set means an all-user profile.
    /// </summary>
    [Flags]
    public enum WlanProfileFlags : uint
    {
        AllUser = 0
    }
}
