using System;
using System.Runtime.InteropServices;

namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// The wlanapi.dll functions the wrapper calls. Each returns a Win32 error code, 0 on success.
    /// </summary>
    internal static class WlanNativeMethods
    {
        /// <summary>
        /// The requested client version for WlanOpenHandle; the negotiated one comes back
        /// separately.
        /// </summary>
        public const uint WLAN_CLIENT_VERSION_VISTA = 2;
        /// <summary>
        /// Set in the WlanGetProfile flags to ask for the key in plain text.
        /// </summary>
        public const uint WLAN_PROFILE_GET_PLAINTEXT_KEY = 4;
        /// <summary>
        /// The WlanQueryInterface opcode for the attributes of the current connection.
        /// </summary>
        public const int WLAN_INTF_OPCODE_CURRENT_CONNECTION = 7;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanInterfaceInfo
        {
            public Guid InterfaceGuid;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string InterfaceDescription;

            public uint IsState;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WlanConnectionParameters
        {
            public WlanConnectionMode WlanConnectionMode;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string Profile;

            public IntPtr Dot11SsidPtr;

            public IntPtr DesiredBssidListPtr;

            public Dot11BssType Dot11BssType;

            public uint Flags;
        }

        [DllImport("wlanapi.dll")]
        public static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr clientHandle);

        [DllImport("wlanapi.dll")]
        public static extern int WlanCloseHandle(IntPtr clientHandle, IntPtr reserved);

        /// <summary>
        /// Lists, profile XML and query data returned through out pointers by these calls belong to
        /// wlanapi and are given back here.
        /// </summary>
        [DllImport("wlanapi.dll")]
        public static extern void WlanFreeMemory(IntPtr memory);

        [DllImport("wlanapi.dll")]
        public static extern int WlanEnumInterfaces(IntPtr clientHandle, IntPtr reserved, out IntPtr interfaceList);

        [DllImport("wlanapi.dll")]
        public static extern int WlanGetAvailableNetworkList(IntPtr clientHandle, ref Guid interfaceGuid, uint flags, IntPtr reserved, out IntPtr availableNetworkList);

        [DllImport("wlanapi.dll")]
        public static extern int WlanQueryInterface(IntPtr clientHandle, ref Guid interfaceGuid, int opCode, IntPtr reserved, out int dataSize, out IntPtr data, out int opcodeValueType);

        [DllImport("wlanapi.dll")]
        public static extern int WlanGetProfileList(IntPtr clientHandle, ref Guid interfaceGuid, IntPtr reserved, out IntPtr profileList);

        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        public static extern int WlanGetProfile(IntPtr clientHandle, ref Guid interfaceGuid, string profileName, IntPtr reserved, out IntPtr profileXml, ref uint flags, out uint grantedAccess);

        /// <summary>
        /// allUserProfileSecurity may be null; overwrite marshals as a 4-byte BOOL.
        /// </summary>
        [DllImport("wlanapi.dll", CharSet = CharSet.Unicode)]
        public static extern int WlanSetProfile(IntPtr clientHandle, ref Guid interfaceGuid, WlanProfileFlags flags, string profileXml, string? allUserProfileSecurity, bool overwrite, IntPtr reserved, out uint reasonCode);

        [DllImport("wlanapi.dll")]
        public static extern int WlanConnect(IntPtr clientHandle, ref Guid interfaceGuid, ref WlanConnectionParameters connectionParameters, IntPtr reserved);

        /// <summary>
        /// Throws a Win32Exception for a non-zero wlanapi result.
        /// </summary>
        public static void ThrowIfError(int result)
        {
            // 0 is ERROR_SUCCESS. The exception's message is the system text for the code.
            if (result != 0)
                throw new System.ComponentModel.Win32Exception(result);
        }

        /// <summary>
        /// Reads a wlanapi list ({ DWORD count; DWORD index; T items[] }) and frees it.
        /// </summary>
        public static T[] ReadList<T>(IntPtr list) where T : struct
        {
            try
            {
                int count = Marshal.ReadInt32(list);
                var items = new T[count];
                int size = Marshal.SizeOf<T>();
                // Items start after two 4-byte DWORDs. Example: WlanInterfaceInfo is 532 bytes (16
                // + 512 + 4), so two items start at +8 and +540.
                IntPtr item = list + 8;
                for (int i = 0; i < count; i++)
                {
                    items[i] = Marshal.PtrToStructure<T>(item);
                    item += size;
                }
                return items;
            }
            finally
            {
                // The list is freed even when reading throws, so callers must not use or free the
                // pointer afterwards.
                WlanFreeMemory(list);
            }
        }
    }
}
