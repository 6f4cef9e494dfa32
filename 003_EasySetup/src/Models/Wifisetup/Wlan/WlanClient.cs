using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace EasySetup.Models.Wifisetup.Wlan
{
    /// <summary>
    /// A client of the Windows WLAN service (wlanapi.dll) and its wireless interfaces. Calls that
    /// fail throw Win32Exception.
    /// </summary>
    public class WlanClient
    {
        private readonly IntPtr _clientHandle;

        public WlanClient()
        {
            WlanNativeMethods.ThrowIfError(WlanNativeMethods.WlanOpenHandle(WlanNativeMethods.WLAN_CLIENT_VERSION_VISTA, IntPtr.Zero, out _, out _clientHandle));
        }

        ~WlanClient()
        {
            if (_clientHandle != IntPtr.Zero)
                WlanNativeMethods.WlanCloseHandle(_clientHandle, IntPtr.Zero);
        }

        public WlanInterface[] Interfaces
        {
            get
            {
                WlanNativeMethods.ThrowIfError(WlanNativeMethods.WlanEnumInterfaces(_clientHandle, IntPtr.Zero, out IntPtr list));
                return WlanNativeMethods.ReadList<WlanNativeMethods.WlanInterfaceInfo>(list)
                                        .Select(info => new WlanInterface(this, info.InterfaceGuid))
                                        .ToArray();
            }
        }

        /// <summary>
        /// One wireless interface of the PC.
        /// </summary>
        public class WlanInterface
        {
            private readonly WlanClient _client;
            private Guid _interfaceGuid;

            internal WlanInterface(WlanClient client, Guid interfaceGuid)
            {
                _client = client;
                _interfaceGuid = interfaceGuid;
            }

            /// <summary>
            /// The networks the interface currently sees.
            /// </summary>
            public WlanAvailableNetwork[] GetAvailableNetworkList(uint flags)
            {
                WlanNativeMethods.ThrowIfError(WlanNativeMethods.WlanGetAvailableNetworkList(_client._clientHandle, ref _interfaceGuid, flags, IntPtr.Zero, out IntPtr list));
                return WlanNativeMethods.ReadList<WlanAvailableNetwork>(list);
            }

            /// <summary>
            /// The attributes of the current connection; throws Win32Exception when the interface
            /// is not connected.
            /// </summary>
            public WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    WlanNativeMethods.ThrowIfError(WlanNativeMethods.WlanQueryInterface(_client._clientHandle, ref _interfaceGuid,
                        WlanNativeMethods.WLAN_INTF_OPCODE_CURRENT_CONNECTION, IntPtr.Zero, out _, out IntPtr data, out _));
                    try
                    {
                        return Marshal.PtrToStructure<WlanConnectionAttributes>(data);
                    }
                    finally
                    {
                        WlanNativeMethods.WlanFreeMemory(data);
                    }
                }
            }

            public WlanProfileInfo[] GetProfiles()
            {
                WlanNativeMethods.ThrowIfError(WlanNativeMethods.WlanGetProfileList(_client._clientHandle, ref _interfaceGuid, IntPtr.Zero, out IntPtr list));
                return WlanNativeMethods.ReadList<WlanProfileInfo>(list);
            }

            /// <summary>
            /// The profile's XML with its key in plain text (the key stays protected unless the
            /// process runs as administrator).
            /// </summary>
            public string GetProfileXml(string profileName)
            {
                uint flags = WlanNativeMethods.WLAN_PROFILE_GET_PLAINTEXT_KEY;
                WlanNativeMethods.ThrowIfError(WlanNativeMethods.WlanGetProfile(_client._clientHandle, ref _interfaceGuid, profileName, IntPtr.Zero, out IntPtr xml, ref flags, out _));
                try
                {
                    return Marshal.PtrToStringUni(xml) ?? string.Empty;
                }
                finally
                {
                    WlanNativeMethods.WlanFreeMemory(xml);
                }
            }

            /// <summary>
            /// Saves a profile; returns the WLAN reason code of the result.
            /// </summary>
            public uint SetProfile(WlanProfileFlags flags, string profileXml, bool overwrite)
            {
                WlanNativeMethods.ThrowIfError(WlanNativeMethods.WlanSetProfile(_client._clientHandle, ref _interfaceGuid, flags, profileXml, null, overwrite, IntPtr.Zero, out uint reasonCode));
                return reasonCode;
            }

            /// <summary>
            /// Starts connecting with the given profile; does not wait for the connection.
            /// </summary>
            public void Connect(WlanConnectionMode connectionMode, Dot11BssType bssType, string profile)
            {
                var parameters = new WlanNativeMethods.WlanConnectionParameters
                {
                    WlanConnectionMode = connectionMode,
                    Profile = profile,
                    Dot11BssType = bssType,
                    Flags = 0
                };
                WlanNativeMethods.ThrowIfError(WlanNativeMethods.WlanConnect(_client._clientHandle, ref _interfaceGuid, ref parameters, IntPtr.Zero));
            }
        }
    }
}
