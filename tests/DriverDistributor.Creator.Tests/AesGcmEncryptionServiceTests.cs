using System;
using System.Security.Cryptography;
using System.Text;
using DriverDistributor.Common.Services;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class AesGcmEncryptionServiceTests
    {
        [Fact]
        public void PasswordIsEncryptedOnceAndDecryptsWithTheKey()
        {
            var service = new AesGcmEncryptionService();
            var encrypted = service.EncryptionCheck("secret");

            Assert.StartsWith(AesGcmEncryptionService.EncryptedPrefix, encrypted);
            // An already prefixed value comes back unchanged, so a password is never encrypted
            // twice.
            Assert.Equal(encrypted, service.EncryptionCheck(encrypted));

            var data = Convert.FromBase64String(encrypted.Substring(AesGcmEncryptionService.EncryptedPrefix.Length));
            // Layout after the prefix: 12-byte nonce, 16-byte tag, then the ciphertext. 28 = 12 +
            // 16.
            var plain = new byte[data.Length - 28];
            using (var aes = new AesGcm(service.Key, 16))
            {
                aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
            }
            Assert.Equal("secret", Encoding.UTF8.GetString(plain));
        }
    }
}
