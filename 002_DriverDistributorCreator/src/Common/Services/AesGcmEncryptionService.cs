using System;
using System.Security.Cryptography;
using System.Text;

namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// Encrypts the passwords that go into a package with AES-GCM. The key is made once per run
    /// (this service is a singleton) and is handed to the package through Key, so the installer
    /// can decrypt.
    /// </summary>
    public class AesGcmEncryptionService : IAesGcmEncryptionService
    {
        /// <summary>
        /// Marks a value that is already encrypted: "AESGCM:" + base64(nonce | tag | cipher text).
        /// </summary>
        public const string EncryptedPrefix = "AESGCM:";

        private const int NonceSize = 12;
        private const int TagSize = 16;

        public byte[] Key { get; } = RandomNumberGenerator.GetBytes(32);

        /// <summary>
        /// Encrypts a plain value; a value that is already encrypted is returned unchanged, and so
        /// are null and empty values.
        /// </summary>
        public string EncryptionCheck(string value)
        {
            if (string.IsNullOrEmpty(value) || value.StartsWith(EncryptedPrefix, StringComparison.Ordinal))
            {
                return value;
            }

            var plain = Encoding.UTF8.GetBytes(value);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[plain.Length];

            using (var aes = new AesGcm(Key, TagSize))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            var result = new byte[NonceSize + TagSize + cipher.Length];
            Buffer.BlockCopy(nonce, 0, result, 0, NonceSize);
            Buffer.BlockCopy(tag, 0, result, NonceSize, TagSize);
            Buffer.BlockCopy(cipher, 0, result, NonceSize + TagSize, cipher.Length);
            return EncryptedPrefix + Convert.ToBase64String(result);
        }
    }
}
