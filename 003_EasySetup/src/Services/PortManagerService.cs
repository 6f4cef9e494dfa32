/*
 * Creates and inspects Windows printer ports through the spooler's port monitors. AddLocalPort and
 * AddNetworkPort each open a transceive handle on a monitor with OpenPrinter, send an "AddPort"
 * request through XcvData with a marshaled buffer, then free the buffer and close the handle.
 * AddNetworkPort first calls IsPortExists, which lists ports through GetInstalledPorts and matches
 * names of the form "IP_<address>" or "<address>". When a match is found, it calls
 * UpdatePortConfiguration instead of adding a port.
 */
using EasySetup.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace EasySetup.Services
{
    public partial class PortManagerService : IPortManagerService
    {
        /// <summary>
        /// Character counts for the fixed-size string fields of PortData, terminator included, plus
        /// the byte size of its reserved block. With ByValTStr a field holds at most one character
        /// fewer than its count, so MAX_IPADDR_STR_LEN 16 fits a 15-character address such as
        /// 255.255.255.255.
        /// </summary>
        private const int MAX_PORTNAME_LEN = 64;
        private const int MAX_NETWORKNAME_LEN = 49;
        private const int MAX_SNMP_COMMUNITY_STR_LEN = 33;
        private const int MAX_QUEUENAME_LEN = 33;
        private const int MAX_IPADDR_STR_LEN = 16;
        private const int RESERVED_BYTE_ARRAY_SIZE = 540;

        /// <summary>
        /// Bit flags, so one port can carry several at once; for example Write | Read gives 3.
        /// </summary>
        [Flags]
        public enum PortType
        {
            Write = 0x1,
            Read = 0x2,
            Redirected = 0x4,
            NetAttached = 0x8
        }

        /// <summary>
        /// Overload taking the PrinterDefaults struct by reference and returning success as bool;
        /// AddNetworkPort uses it.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinter")]
        private static extern bool OpenPrinter(string printerName, out IntPtr phPrinter, ref PrinterDefaults printerDefaults);

        [DllImport("winspool.drv", EntryPoint = "XcvDataW", CharSet = CharSet.Unicode)]
        private static extern bool XcvDataW(IntPtr hXcv, string pszDataName, IntPtr pInputData, uint cbInputData, out IntPtr pOutputData, uint cbOutputData, out uint pcbOutputNeeded, out uint pdwStatus);

        [DllImport("winspool.drv", EntryPoint = "XcvDataW", SetLastError = true)]
        private static extern bool XcvData(
            IntPtr hXcv,
            [MarshalAs(UnmanagedType.LPWStr)] string pszDataName,
            IntPtr pInputData,
            uint cbInputData,
            IntPtr pOutputData,
            uint cbOutputData,
            out uint pcbOutputNeeded,
            out uint pwdStatus
        );

        /// <summary>
        /// ANSI overload returning nonzero on success, where the class-typed PRINTER_DEFAULTS is
        /// passed as a pointer; AddLocalPort uses it.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true)]
        private static extern int OpenPrinter(
            string pPrinterName,
            ref IntPtr phPrinter,
            PRINTER_DEFAULTS pDefault
        );

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        private static extern int ClosePrinter(IntPtr hPrinter);


        /// <summary>
        /// Read from the EnumPorts buffer; CharSet.Auto matches the EnumPorts import so both use
        /// the same character width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct PORT_INFO_2
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string PPortName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string PMonitorName;

            [MarshalAs(UnmanagedType.LPTStr)]
            public string PDescription;

            public PortType FPortType;

            internal uint Reserved;
        }

        [DllImport("winspool.drv", EntryPoint = "EnumPorts", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool EnumPorts(
            string pName,
            uint level,
            IntPtr lpbPorts,
            uint cbBuf,
            ref uint pcbNeeded,
            ref uint pcReturned
        );

        /// <summary>
        /// Returns a Win32 error code when the monitor cannot be opened, otherwise the status that
        /// XcvData reports for "AddPort", where 0 means the port was added.
        /// </summary>
        public int AddLocalPort(string portName)
        {
            // DesiredAccess 1 equals PrinterAccess.ServerAdmin, the access the monitor handle is
            // opened with.
            PRINTER_DEFAULTS def = new()
            {
                PDatatype = null,
                PDevMode = IntPtr.Zero,
                DesiredAccess = 1
            };
            
            IntPtr hPrinter = IntPtr.Zero;
            // The ",XcvMonitor <name>" form opens the named port monitor rather than a printer.
            int result = OpenPrinter(",XcvMonitor Local Port", ref hPrinter, def);
            
            if (result == 0)
            {
                // Get the error
                return Marshal.GetLastWin32Error();
            }

            // Add a terminating \0 if it's required (there should be one, but just in case)
            if (!portName.EndsWith("\0"))
            {
                // The monitor reads the name as a null-terminated UTF-16 string.
                portName += "\0";
            }

            // Create a pointer to the port name string
            uint cbInData = (uint)(portName.Length * 2);
            // Two bytes per UTF-16 character; for "COM5" the appended terminator makes 5
            // characters and so 10 bytes.
            IntPtr pData = Marshal.AllocHGlobal((int)cbInData);
            Marshal.Copy(portName.ToCharArray(), 0, pData, portName.Length);
            
            // Add the port
            XcvData(hPrinter, "AddPort", pData, cbInData, IntPtr.Zero, 0, out _, out uint retVal);
            // The handle is closed and the buffer freed only after XcvData has returned.
            ClosePrinter(hPrinter);
            Marshal.FreeHGlobal(pData);

            return (int)retVal;
        }

        public bool AddNetworkPort(string ipAddress, bool isSNMPDisabled = false)
        {
            // First check if a port for this IP already exists
            if (IsPortExists(ipAddress))
            {
                // Update existing port configuration
                UpdatePortConfiguration(ipAddress, !isSNMPDisabled);
                return true;
            }

            // Used both to open the monitor and in the log message when opening fails.
            const string portType = "Standard TCP/IP Port";

            PrinterDefaults def = new PrinterDefaults
            {
                DesiredAccess = PrinterAccess.ServerAdmin
            };
            
            //Get handle of the port monitor.
            if (!OpenPrinter($",XcvMonitor {portType}", out IntPtr hXcv, ref def))
            {
                Log.Error("Could not open printer for the monitor port " + portType + "!");
                return false;
            }

            try
            {
                // Builds a RAW port on TCP port 9100 whose name, IP address and host address are
                // all the given address, with SNMP community "public" and device index 1.
                PortData portData = new PortData
                {
                    DwVersion       = 1,
                    DwProtocol      = 1,    // 1: RAW; 2: LPR
                    DwPortNumber    = 9100,
                    DwReserved      = 0,

                    SztPortName     = ipAddress,
                    SztIPAddress    = ipAddress,
                    SztHostAddress  = ipAddress,
                    SztSNMPCommunity = "public",
                    DwSNMPEnabled   = (uint)(isSNMPDisabled ? 0 : 1),
                    DwSNMPDevIndex  = 1
                };
                
                // CbSize must hold the marshaled size of the structure itself, so it is set only
                // after measuring.
                uint cbPortData = (uint)Marshal.SizeOf(portData);
                portData.CbSize = cbPortData;
		
                //Convert the structure to a pointer.  
                IntPtr pPortData = Marshal.AllocHGlobal((int)cbPortData);
                Marshal.StructureToPtr(portData, pPortData, true);
		
                // The inner finally frees the unmanaged buffer on every path, and the outer
                // finally then closes the monitor handle, including after an early return false.
                try
                {
                    //Make a call to "AddPort".
                    if (!XcvDataW(hXcv, "AddPort", pPortData, cbPortData, out _, 0, out _, out uint retVal) || retVal != 0)
                    {
                        Log.Error("Could not add port (error code " + retVal + ")!");
                        return false;
                    }
                }
                finally
                {
                    //Free up the memory.
                    Marshal.FreeHGlobal(pPortData);
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and turned into a false result instead of propagating.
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
        /// Sequential UTF-16 layout in which each string is an inline character array, so field
        /// order and sizes define the byte layout that the Standard TCP/IP monitor reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PortData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PORTNAME_LEN)]
            public string SztPortName;

            /// <summary>
            /// The existing comment notes that version 1 allows the 64-character port name held by
            /// SztPortName.
            /// </summary>
            public uint DwVersion;   // 1: supports 64-char portname

            public uint DwProtocol;  // PROTOCOL_RAWTCP_TYPE, PROTOCOL_LPR_TYPE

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

        // Checks whether a port for the given address or hostname is installed
        private bool IsPortExists(string addressOrHostname)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(addressOrHostname))
                {
                    Log.Warning("Invalid address: null or empty");
                    return false;
                    
                }

                IList<PortInfo> ports = GetInstalledPorts();
                if (ports == null)
                {
                    Log.Warning("GetInstalledPorts returned null");
                    return false;
                }

                // Handle IP address format (IP_192.168.1.100)
                if (IPAddress.TryParse(addressOrHostname, out _))
                {
                    string portNameToCheck = $"IP_{addressOrHostname}";
                    return ports.Any(p => 
                        (p.Name != null && p.Name.Equals(portNameToCheck, StringComparison.OrdinalIgnoreCase)) ||
                        (p.Name != null && p.Name.Equals(addressOrHostname, StringComparison.OrdinalIgnoreCase)));
                }
                else 
                {
                    // A hostname, like an address, matches only a port named exactly IP_<hostname>
                    // or exactly <hostname>, the names UpdatePortConfiguration tries
                    return ports.Any(p => p.Name != null && 
                    (p.Name.Equals(addressOrHostname, StringComparison.OrdinalIgnoreCase) || p.Name.Equals($"IP_{addressOrHostname}", StringComparison.OrdinalIgnoreCase)));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error checking if port exists for address: {Address}", addressOrHostname);
                return false;
            }
        }

        // Tries to update the configuration of an existing port
        public bool UpdatePortConfiguration(string ipAddress, bool isSNMPEnabled, string snmpCommunity = "public")
        {
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                Log.Warning("Cannot update port: IP address is null or empty");
                return false;
            }

            // Try standard IP_ prefix
            string portName = $"IP_{ipAddress}";
            if (TryUpdatePortConfig(portName, ipAddress, isSNMPEnabled, snmpCommunity))
            {
                return true;
            }
            
            // If portName is the same as ipAddress, we've already tried it
            if (!portName.Equals(ipAddress) && TryUpdatePortConfig(ipAddress, ipAddress, isSNMPEnabled, snmpCommunity))
            {
                return true;
            }

            Log.Warning("Failed to update port configuration for IP: {IpAddress}", ipAddress);
            return false;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class PRINTER_DEFAULTS
        {
            public string PDatatype;
            public IntPtr PDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// PrinterAllAccess 983052 is 0xF000C, which combines StandardRightsRequired 0xF0000 with
        /// PrinterAdmin 0x4 and PrinterUse 0x8.
        /// </summary>
        private enum PrinterAccess
        {
            ServerAdmin = 0x00000001,
            ServerEnum = 0x00000002,
            PrinterAdmin = 0x00000004,
            PrinterUse = 0x00000008,
            JobAdmin = 0x00000010,
            JobRead = 0x00000020,
            StandardRightsRequired = 0x000F0000,
            PrinterAllAccess = 983052
        }

        private struct PrinterDefaults
        {
            public IntPtr PDataType;
            public IntPtr PDevMode;
            public PrinterAccess DesiredAccess;
        }

        /// <summary>
        /// Calls EnumPorts twice at level 2, once to learn the buffer size and once to fill it,
        /// then copies each PORT_INFO_2 into a PortInfo with its name and description.
        /// </summary>
        public IList<PortInfo> GetInstalledPorts()
        {
            uint needed = 0;
            uint returned = 0;
            // A zero-size buffer is passed so the call fails and reports the byte count it needs
            // in needed.
            if (EnumPorts(null, 2, IntPtr.Zero, 0, ref needed, ref returned))
            {
                throw new Exception("EnumPorts should fail!");
            }

            int lastWin32Error = Marshal.GetLastWin32Error();
            // 122 is ERROR_INSUFFICIENT_BUFFER, the only failure expected from the sizing call;
            // any other code is thrown.
            if (lastWin32Error != 122)
            {
                throw new Win32Exception(lastWin32Error);
            }

            IntPtr pAddr = Marshal.AllocHGlobal((int)needed);
            if (EnumPorts(null, 2, pAddr, needed, ref needed, ref returned))
            {
                IntPtr pCurrent = pAddr;
                var portInfo2 = new PORT_INFO_2[returned];

                for (int i = 0; i < returned; i++)
                {
                    portInfo2[i] = (PORT_INFO_2)Marshal.PtrToStructure(pCurrent, typeof(PORT_INFO_2));
                    // Entries lie back to back in the buffer, so each next entry starts
                    // Marshal.SizeOf(PORT_INFO_2) bytes further on.
                    pCurrent = Environment.Is64BitOperatingSystem
                        ? (IntPtr)(pCurrent.ToInt64() + Marshal.SizeOf(typeof(PORT_INFO_2)))
                        : (IntPtr)(pCurrent.ToInt32() + Marshal.SizeOf(typeof(PORT_INFO_2)));
                }

                // PtrToStructure has already copied the strings into managed memory, so the buffer
                // can be freed before the entries are used.
                Marshal.FreeHGlobal(pAddr);
                var ports = portInfo2.Select(port => new PortInfo
                {
                    Name = port.PPortName,
                    Description = port.PDescription
                }).ToList();

                // Sorted by Name with the default string comparer.
                return ports.OrderBy(k => k.Name).ToList();
            }

            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

    }
}
