using System.Runtime.InteropServices;

namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// The head of WLAN_ASSOCIATION_ATTRIBUTES of wlanapi (the fields after the SSID are not read).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WlanAssociationAttributes
    {
        public Dot11Ssid Dot11Ssid;
    }
}
