/*
 * Wraps spooler and printui calls for a named printer: printing a test page, making it the default
 * printer, setting duplex, and writing status-monitor printer data. Each method logs on entry and
 * catches exceptions, so failures are reported through the log, a return value or an out message
 * instead of being thrown. SetPrinterDuplex also runs a bundled tool and then writes a registry
 * value.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using EasySetup.Utils;
using System.Runtime.InteropServices;

namespace EasySetup.Services;

public class PrinterService : IPrinterService
{
    public const int PRINTER_ACCESS_ADMINISTER = 0x00000004;
    public const int PRINTER_ACCESS_USE = 0x00000008;
    public const int STANDARD_RIGHTS_REQUIRED = 0x000F0000;
    /// <summary>
    /// 0xF0000 | 0x4 | 0x8 gives 0xF000C, the access requested in SetStatusMonitor.
    /// </summary>
    public const int PRINTER_ALL_ACCESS = (STANDARD_RIGHTS_REQUIRED | PRINTER_ACCESS_ADMINISTER | PRINTER_ACCESS_USE);

    public struct PRINTER_DEFAULTS
    {
        public IntPtr PDatatype;
        public IntPtr PDevMode;
        public int DesiredAccess;
    }

    [DllImport("kernel32.dll", CallingConvention = CallingConvention.StdCall, ExactSpelling = true, SetLastError=false)]
    private static extern int GetLastError();

    [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern bool ClosePrinter(IntPtr hPrinter);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern int OpenPrinter(string pPrinterName, out IntPtr phPrinter, ref PRINTER_DEFAULTS pDefault);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern uint SetPrinterData(IntPtr hPrinter, string pValueName, uint type, Byte[] pData, uint cbData);

    [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool SetDefaultPrinter(string printer);

    [DllImport("printui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern void PrintUIEntryW(IntPtr hwnd, IntPtr hinst, string lpszCmdLine, int nCmdShow);

    /// <summary>
    /// Always returns 1, even when the catch logged an error, and it always logs that the page was
    /// sent.
    /// </summary>
    public uint PrintTestPage(string modelName)
    {
        Log.Information("Sending test page to {Printer}", modelName);
        try
        {
            // Proper command line format with modelname as a parameter
            string param = $"/k /n \"{modelName}\"";
            PrintUIEntryW(IntPtr.Zero, IntPtr.Zero, param, 1);
        }
        catch (Exception e)
        {
            Log.Error(e, "Error when sending test page to {Printer}", modelName);
        }

        Log.Information("Test page sent to {Printer}", modelName);
        return 1;
    }

    public void SetPrinterAsDefault(string modelName)
    {
        Log.Information("Setting printer {driver} as default", modelName);
        try
        {
            // The returned bool is not checked; only exceptions reach the log.
            SetDefaultPrinter(modelName);
        }
        catch (Exception e)
        {
            Log.Error(e, "Error when setting printer {driver} as default", modelName);
        }
    }

    public void SetPrinterDuplex(string printerName, bool value)
    {
        Log.Information("Calling KX Api to set duplex printer value for printer {Printer}", printerName);
        try
        {
            // true maps to "VERTICAL" and false to "SIMPLEX".
            var setValue = "VERTICAL";
            if (!value)
            {
                setValue = "SIMPLEX";
            }

            // The path is relative, so the tool is found under "Tools" in the current working
            // directory, and the 32-bit or 64-bit build is chosen by SystemUtil.Is64Bit.
            var sToolPath = Path.Combine("Tools", SystemUtil.Is64Bit ? "KmSetKX64.exe" : "KmSetKX32.exe");
            // Embedded quotes are escaped so that the name stays one quoted argument; for example
            // a"b becomes a\"b.
            var quotedPrinterName = (printerName ?? string.Empty).Replace("\"", "\\\"");
            var sArguments = $"SET -n \"{quotedPrinterName}\" -v \"DUPLEX={setValue}\"";

            Process KmSetKXToolProcess = SystemUtil.CreateProcess(sToolPath, sArguments);
            Log.Debug("KMSetKXToolProcess StartInfo: {FileName} {Arguments}", KmSetKXToolProcess.StartInfo.FileName, KmSetKXToolProcess.StartInfo.Arguments);
            KmSetKXToolProcess.Start();
            // Waits for the tool to finish so that the registry write below happens after it.
            KmSetKXToolProcess.WaitForExit();

            var subKey = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" + printerName + "\\PrinterDriverData";
            // If the printer's PrinterDriverData key does not exist, OpenSubKey returns null and
            // the exception from SetValue is logged by the catch.
            var key = Registry.LocalMachine.OpenSubKey(subKey, true);
            key.SetValue("KxDuplexDefault", value ? 1 : 0, RegistryValueKind.DWord);
            Log.Information("Finished calling KX Api to set duplex printer value for printer {Printer}", printerName);
        }
        catch (Exception e)
        {
            Log.Error(e, "Error calling KX Api to set duplex printer value for printer {Printer}", printerName);
        }
    }

    /// <summary>
    /// Returns true only when the printer opens and both printer-data writes return 0; otherwise
    /// errorMessage describes the step that failed.
    /// </summary>
    public bool SetStatusMonitor(string sPrinterName, int nMonitorSetting, out string errorMessage)
    {
        Log.Information("Setting {Printer} status monitor to {Setting}", sPrinterName, nMonitorSetting);
        try
        {
            errorMessage = string.Empty;
            var bSuccess = false;
            var defaults = new PRINTER_DEFAULTS();

            int nReturn = 0;
            var handle = IntPtr.Zero;

            defaults.DesiredAccess = PRINTER_ALL_ACCESS;

            nReturn = OpenPrinter(sPrinterName, out handle, ref defaults);

            if (nReturn == 0 | handle == IntPtr.Zero)
            {
                // 5 is ERROR_ACCESS_DENIED, which gets its own message.
                if (GetLastError() == 5)
                {
                    errorMessage = ("Access denied -- See the article for more info.");
                }
                else
                {
                    errorMessage = ("Cannot open the printer specified (make sure the printer name is correct).");
                }
                return bSuccess;
            }

            // Writes type 4 (REG_DWORD) with the 4-byte value 1 to both "StatusMonitor" and
            // "PrintNotify"; a nonzero return is an error code.
            var nStatusResult = SetPrinterData(handle, "StatusMonitor", 4, BitConverter.GetBytes(1), 4);
            var nNotifyResult = SetPrinterData(handle, "PrintNotify", 4, BitConverter.GetBytes(1), 4);

            // The error is read from the return values of SetPrinterData.
            if (nStatusResult != 0 || nNotifyResult != 0)
            {
                errorMessage = ("Unable to set shared printer settings.");
            }

            // Success here reflects whether OpenPrinter and both data writes worked.
            bSuccess = Convert.ToBoolean(nReturn) && nStatusResult == 0 && nNotifyResult == 0;

            if (handle != IntPtr.Zero)
            {
                ClosePrinter(handle);
            }

            Log.Information("Finished settting {Printer} status monitor to {Setting} with {ReturnValue}", sPrinterName, nMonitorSetting, bSuccess);
            return bSuccess;
        }
        catch (Exception e)
        {
            Log.Error(e, "Error when setting {Printer} status monitor to {Setting}", sPrinterName, nMonitorSetting);
        }
      
        // Reached only after an exception; the out parameter must still be assigned before
        // returning.
        errorMessage = "Unknown error";
        return false;
    }
}
