namespace EasySetup.Services;

public interface IPrinterService
{
    uint PrintTestPage(string modelName);

    void SetPrinterAsDefault(string modelName);

    void SetPrinterDuplex(string printerName, bool value);

    /// <summary>
    /// Besides the bool result, errorMessage must be assigned on every return.
    /// </summary>
    bool SetStatusMonitor(string sPrinterName, int nMonitorSetting, out string errorMessage);
}
