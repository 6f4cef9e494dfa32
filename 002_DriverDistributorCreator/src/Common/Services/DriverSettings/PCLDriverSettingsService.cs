namespace DriverDistributor.Common.Services.DriverSettings
{
    /// <summary>
    /// Registered by the program's locator for the PCL driver settings screens; no member is used
    /// yet.
    /// </summary>
    public class PCLDriverSettingsService
    {
    }
}
