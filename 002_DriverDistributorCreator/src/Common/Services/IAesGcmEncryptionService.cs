namespace DriverDistributor.Common.Services
{
    public interface IAesGcmEncryptionService
    {
        /// <summary>
        /// The key the values are encrypted with; the package carries it so its installer can decrypt.
        /// </summary>
        byte[] Key { get; }

        string EncryptionCheck(string value);
    }
}
