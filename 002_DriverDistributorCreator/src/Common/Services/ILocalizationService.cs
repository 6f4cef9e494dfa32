namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Exposes one operation, SetLanguageCurrentCulture, and nothing else.
    /// </summary>
    public interface ILocalizationService
    {
        void SetLanguageCurrentCulture();
    }
}
