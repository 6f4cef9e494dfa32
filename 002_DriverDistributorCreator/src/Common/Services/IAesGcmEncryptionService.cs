namespace DriverDistributor.Common.Services
{
    public interface IAesGcmEncryptionService
    {
        string EncryptionCheck(string value);
    }
}
