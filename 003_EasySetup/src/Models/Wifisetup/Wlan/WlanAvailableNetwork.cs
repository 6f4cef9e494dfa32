using System.Runtime.InteropServices;

namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// WLAN_AVAILABLE_NETWORK of wlanapi: one network seen by an interface.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WlanAvailableNetwork
    {
        /// <summary>
        /// Field order and sizes must match the native struct exactly; bool fields marshal as
        /// 4-byte BOOLs.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ProfileName;

        public Dot11Ssid Dot11Ssid;

        public Dot11BssType Dot11BssType;

        public uint NumberOfBssids;

        public bool NetworkConnectable;

        public uint WlanNotConnectableReason;

        public uint NumberOfPhyTypes;

        /// <summary>
        /// Always 8 slots; NumberOfPhyTypes tells how many are filled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] Dot11PhyTypes;

        public bool MorePhyTypes;

        /// <summary>
        /// 0 (-100 dBm) to 100 (-50 dBm).
        /// </summary>
        public uint WlanSignalQuality;

        public bool SecurityEnabled;

        public Dot11AuthAlgorithm Dot11DefaultAuthAlgorithm;

        public Dot11CipherAlgorithm Dot11DefaultCipherAlgorithm;

        public uint Flags;

        public uint Reserved;
    }
}
