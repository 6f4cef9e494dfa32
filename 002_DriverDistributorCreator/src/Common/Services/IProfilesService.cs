namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Registered by the program's locator for the shared configuration screens; no member is
    /// used yet.
    /// </summary>
    public interface IProfilesService
    {
    }
}
