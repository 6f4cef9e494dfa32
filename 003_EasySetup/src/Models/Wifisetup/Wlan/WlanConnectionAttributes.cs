using System.Runtime.InteropServices;

namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// The head of WLAN_CONNECTION_ATTRIBUTES of wlanapi, up to the association attributes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WlanConnectionAttributes
    {
        public uint IsState;

        public WlanConnectionMode WlanConnectionMode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string ProfileName;

        public WlanAssociationAttributes WlanAssociationAttributes;
    }
}
