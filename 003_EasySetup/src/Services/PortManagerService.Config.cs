using System;
using System.Runtime.InteropServices;
using Serilog;

namespace EasySetup.Services
{
    public partial class PortManagerService
    {
        /// <summary>
        /// Sets an existing Standard TCP/IP port to RAW 9100 on the given address with the given
        /// SNMP setting ("ConfigPort" through the port's monitor interface). Returns false when the
        /// port cannot be opened or the monitor refuses the data.
        /// </summary>
        private bool TryUpdatePortConfig(string portName, string ipAddress, bool isSNMPEnabled, string snmpCommunity)
        {
            PrinterDefaults def = new PrinterDefaults
            {
                DesiredAccess = PrinterAccess.ServerAdmin
            };

            if (!OpenPrinter($",XcvPort {portName}", out IntPtr hXcv, ref def))
            {
                Log.Debug("Could not open port {PortName} for configuration", portName);
                return false;
            }

            try
            {
                PortData portData = new PortData
                {
                    DwVersion        = 1,
                    DwProtocol       = 1,    // 1: RAW; 2: LPR
                    DwPortNumber     = 9100,
                    DwReserved       = 0,

                    SztPortName      = portName,
                    SztIPAddress     = ipAddress,
                    SztHostAddress   = ipAddress,
                    SztSNMPCommunity = snmpCommunity,
                    DwSNMPEnabled    = (uint)(isSNMPEnabled ? 1 : 0),
                    DwSNMPDevIndex   = 1
                };

                uint cbPortData = (uint)Marshal.SizeOf(portData);
                portData.CbSize = cbPortData;

                IntPtr pPortData = Marshal.AllocHGlobal((int)cbPortData);
                Marshal.StructureToPtr(portData, pPortData, true);

                try
                {
                    // XcvData succeeds as a call even when the monitor rejects the data, so the
                    // monitor's status (0 = ERROR_SUCCESS) decides.
                    if (!XcvDataW(hXcv, "ConfigPort", pPortData, cbPortData, out _, 0, out _, out uint status) || status != 0)
                    {
                        Log.Warning("Could not configure port {PortName} (status {Status})", portName, status);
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
                Log.Error(e, "Exception in configuring port {PortName}", portName);
                return false;
            }
            finally
            {
                ClosePrinter(hXcv);
            }

            Log.Information("Port {PortName} configured for {IpAddress}, SNMP {Snmp}", portName, ipAddress, isSNMPEnabled);
            return true;
        }
    }
}
