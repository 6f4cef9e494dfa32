using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DriverDistributor.Common.Models;
using Serilog;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Lists and adds printer ports through winspool, as EasySetup's PortManagerService does.
    /// KCO ports are the ports of the kio_9100 component, named "KCO...".
    /// </summary>
    public class PortManagerService : IPortManagerService
    {
        /// <summary>
        /// Matched at the start of the port name, ignoring case.
        /// </summary>
        private const string KCO_PORT_PREFIX = "KCO";

        /// <summary>
        /// Field widths of the port data block passed to the Standard TCP/IP monitor.
        /// </summary>
        private const int MAX_PORTNAME_LEN = 64;
        private const int MAX_NETWORKNAME_LEN = 49;
        private const int MAX_SNMP_COMMUNITY_STR_LEN = 33;
        private const int MAX_QUEUENAME_LEN = 33;
        /// <summary>
        /// 16 characters hold the longest dotted IPv4 address, 15 characters, plus its terminator.
        /// </summary>
        private const int MAX_IPADDR_STR_LEN = 16;
        private const int RESERVED_BYTE_ARRAY_SIZE = 540;

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter")]
        private static extern bool OpenPrinter(string printerName, out IntPtr phPrinter, ref PrinterDefaults printerDefaults);

        [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode)]
        private static extern bool XcvDataW(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData, out IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        private static extern int ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "EnumPorts", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool EnumPorts(string pName, uint level, IntPtr lpbPorts, uint cbBuf, ref uint pcbNeeded, ref uint pcReturned);

        /// <summary>
        /// CharSet.Auto means Unicode on Windows, matching the strings EnumPortsW writes into the
        /// buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct PORT_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string PPortName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string PMonitorName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string PDescription;

            public uint FPortType;

            internal uint Reserved;
        }

        /// <summary>
        /// Field order and widths must match the monitor's PORT_DATA_1, or every later field is
        /// misread. ByValTStr widths count UTF-16 characters, terminator included.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PortData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)]
            public string SztPortName;

            public uint DwVersion;

            public uint DwProtocol;

            public uint CbSize;

            public uint DwReserved;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_NETWORKNAME_LEN)]
            public string SztHostAddress;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_SNMP_COMMUNITY_STR_LEN)]
            public string SztSNMPCommunity;

            public uint DwDoubleSpool;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_QUEUENAME_LEN)]
            public string SztQueue;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_IPADDR_STR_LEN)]
            public string SztIPAddress;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = RESERVED_BYTE_ARRAY_SIZE)]
            public byte[] Reserved;

            public uint DwPortNumber;
            public uint DwSNMPEnabled;
            public uint DwSNMPDevIndex;
        }

        /// <summary>
        /// No StructLayout attribute is needed because C# structs are sequential by default.
        /// </summary>
        private struct PrinterDefaults
        {
            public IntPtr PDataType;
            public IntPtr PDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// ServerAdmin access, needed to call AddPort on the monitor.
        /// </summary>
        private const int SERVER_ADMIN = 0x00000001;

        public bool IsKcoPort(PortInfo port)
        {
            // A null port or a null name counts as not KCO.
            return port?.PortName != null && port.PortName.StartsWith(KCO_PORT_PREFIX, StringComparison.OrdinalIgnoreCase);
        }

        public bool DoesKcoPortExist()
        {
            return GetInstalledPorts().Any(IsKcoPort);
        }

        public bool IsPortInstalled(PortInfo port)
        {
            // Each call enumerates the ports again; a null port or name matches nothing.
            return GetInstalledPorts().Any(p => p.PortName != null && p.PortName.Equals(port?.PortName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Adds a Standard TCP/IP (RAW 9100) port whose name and address are the port's name.
        /// </summary>
        public Task AddNetworkPort(PortInfo port)
        {
            // Runs on a thread pool thread. Failures are only logged and the task completes either
            // way, while a null port faults the task.
            return Task.Run(() => AddNetworkPort(port.PortName));
        }

        private bool AddNetworkPort(string ipAddress)
        {
            const string portType = "Standard TCP/IP Port";

            PrinterDefaults def = new PrinterDefaults
            {
                DesiredAccess = SERVER_ADMIN
            };

            // The ",XcvMonitor <monitor name>" form opens the port monitor itself rather than a
            // printer.
            if (!OpenPrinter($",XcvMonitor {portType}", out IntPtr hXcv, ref def))
            {
                Log.Error("Could not open printer for the monitor port " + portType + "!");
                return false;
            }

            // The handle is closed in finally only after a successful open; the early return above
            // has nothing to close.
            try
            {
                PortData portData = new PortData
                {
                    DwVersion = 1,
                    DwProtocol = 1,    // 1: RAW; 2: LPR
                    DwPortNumber = 9100,
                    DwReserved = 0,

                    SztPortName = ipAddress,
                    SztIPAddress = ipAddress,
                    SztHostAddress = ipAddress,
                    SztSNMPCommunity = "public",
                    DwSNMPEnabled = 1,
                    DwSNMPDevIndex = 1
                };

                uint cbPortData = (uint)Marshal.SizeOf(portData);
                // CbSize must hold the marshaled size of the whole block.
                portData.CbSize = cbPortData;

                IntPtr pPortData = Marshal.AllocHGlobal((int)cbPortData);
                // A string longer than its ByValTStr field is cut to fit, so a long name loses its
                // tail.
                Marshal.StructureToPtr(portData, pPortData, true);

                try
                {
                    // Success needs both a true return and a zero status. retVal holds the
                    // monitor's error code.
                    if (!XcvDataW(hXcv, "AddPort", pPortData, cbPortData, out _, 0, out _, out uint retVal) || retVal != 0)
                    {
                        Log.Error("Could not add port (error code " + retVal + ")!");
                        return false;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pPortData);
                }
            }
            catch (Exception e)
            {
                Log.Error("Exception in adding network port: " + e.Message);
                return false;
            }
            finally
            {
                ClosePrinter(hXcv);
            }

            return true;
        }

        /// <summary>
        /// Ports sorted by name; EnumPorts is called first with no buffer to get the size.
        /// </summary>
        public IEnumerable<PortInfo> GetInstalledPorts()
        {
            uint needed = 0;
            uint returned = 0;
            // The first call passes no buffer, only to learn the size in bytes through needed.
            if (EnumPorts(null, 2, IntPtr.Zero, 0, ref needed, ref returned))
            {
                throw new Exception("EnumPorts should fail!");
            }

            int lastWin32Error = Marshal.GetLastWin32Error();
            // 122 is ERROR_INSUFFICIENT_BUFFER, the only expected failure of the sizing call.
            if (lastWin32Error != 122)
            {
                throw new Win32Exception(lastWin32Error);
            }

            IntPtr pAddr = Marshal.AllocHGlobal((int)needed);
            try
            {
                // If ports were added since the sizing call, the buffer is too small and this
                // throws.
                if (!EnumPorts(null, 2, pAddr, needed, ref needed, ref returned))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                var ports = new List<PortInfo>();
                IntPtr pCurrent = pAddr;
                for (int i = 0; i < returned; i++)
                {
                    // PtrToStructure copies the strings into managed ones, so the list stays valid
                    // after the buffer is freed.
                    var port = Marshal.PtrToStructure<PORT_INFO_2>(pCurrent);
                    ports.Add(new PortInfo { PortName = port.PPortName, Description = port.PDescription });
                    // The stride is the marshaled size: 32 bytes in a 64-bit process (three
                    // pointers and two uints), 20 bytes in a 32-bit one.
                    pCurrent = IntPtr.Add(pCurrent, Marshal.SizeOf<PORT_INFO_2>());
                }

                // Uses the default string order; ports with a null name come first.
                return ports.OrderBy(p => p.PortName).ToList();
            }
            finally
            {
                Marshal.FreeHGlobal(pAddr);
            }
        }
    }
}
