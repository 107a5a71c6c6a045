/*
 * Checks that AES.Encrypt and AES.Decrypt round-trip text on one AesCng. It also checks that
 * decrypting damaged data returns null and writes a warning to standard error instead of throwing.
 */
using System;
using Valvivio.Cryptography.DataPrivacy;
using Xunit;

namespace Valvivio.Cryptography.Tests
{
    public class AESTests
    {
        [Fact]
        public void EncryptThenDecryptGivesTheText()
        {
            using (AesCng aes = new AesCng())
            {
                byte[] encrypted = AES.Encrypt(aes, "pay 12 EUR");

                Assert.NotEmpty(encrypted);
                Assert.Equal("pay 12 EUR", AES.Decrypt(aes, encrypted));
            }
        }

        [Fact]
        public void DecryptOfDamagedDataGivesNullAndWarns()
        {
            using (AesCng aes = new AesCng())
            {
                // The first 5 bytes are less than one 16-byte AES block, so decryption fails.
                byte[] damaged = AES.Encrypt(aes, "pay 12 EUR").AsSpan(0, 5).ToArray();
                string plaintext = null;

                string warnings = Warnings.Capture(() => plaintext = AES.Decrypt(aes, damaged));

                Assert.Null(plaintext);
                Assert.Contains(Warnings.Warning, warnings);
            }
        }
    }
}
