namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Declares no members of its own.
    /// </summary>
    public class PluginService : IPluginService
    {
    }
}
