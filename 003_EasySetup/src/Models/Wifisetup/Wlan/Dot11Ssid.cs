using System.Runtime.InteropServices;

namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// DOT11_SSID of wlanapi: SSIDLength bytes of SSID are used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Dot11Ssid
    {
        public uint SSIDLength;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] SSID;
    }
}
