/*
 * Checks KeyEstablishment.ECDsa: a key pair signs and verifies, and a created key gets a braced
 * uppercase GUID name and a security descriptor granting read to authenticated users. It also
 * checks that the curve follows the prime size and that the CNG key usage follows the usage
 * argument.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Valvivio.Cryptography.Tests
{
    public class ECDsaTests
    {
        /// <summary>
        /// As its name says, this is passed as the options when reading Security Descr, to ask for
        /// the access list.
        /// </summary>
        private const CngPropertyOptions DaclSecurityInformation = (CngPropertyOptions)4;

        [Fact]
        public void CreateKeyPairSignsAndVerifies()
        {
            using (var keyPair = KeyEstablishment.ECDsa.CreateKeyPair(KeyEstablishment.ECDsa.KeyUsage.Unknown, 512))
            {
                byte[] data = Encoding.UTF8.GetBytes("pay 12 EUR");
                byte[] signature = keyPair.SignData(data, HashAlgorithmName.SHA256);

                // A prime size of 512 selects curve P-521, so the key is 521 bits.
                Assert.Equal(521, keyPair.KeySize);
                Assert.True(keyPair.VerifyData(data, signature, HashAlgorithmName.SHA256));
                // Changing one bit of the data must make the same signature fail.
                data[0] ^= 1;
                Assert.False(keyPair.VerifyData(data, signature, HashAlgorithmName.SHA256));
            }
        }

        [Fact]
        public void CreateKeyIsNamedByGuidAndReadableByAuthenticatedUsers()
        {
            using (var key = KeyEstablishment.ECDsa.CreateKey())
            {
                string descriptor = Encoding.UTF8.GetString(key.GetProperty("Security Descr", DaclSecurityInformation).GetValue());

                Assert.Matches("^{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}}$", key.KeyName);
                // The SDDL entry allows rights 0x80000000 (GenericRead) to S-1-5-11, the
                // identifier for authenticated users.
                Assert.Contains("(A;;0x80000000;;;S-1-5-11)", descriptor);
            }
        }

        /// <summary>
        /// 1024 is not one of 256, 384 or 512, and it falls back to P-384.
        /// </summary>
        [Theory]
        [InlineData(256, 256)]
        [InlineData(384, 384)]
        [InlineData(512, 521)]
        [InlineData(1024, 384)]
        public void CreateKeyTakesTheCurveFromThePrime(int prime, int keySize)
        {
            using (var key = KeyEstablishment.ECDsa.CreateKey(prime))
            using (System.Security.Cryptography.ECDsa exported = System.Security.Cryptography.ECDsa.Create())
            {
                // The key size is read by importing the exported PKCS#8 blob into a portable
                // ECDsa.
                exported.ImportPkcs8PrivateKey(key.Export(CngKeyBlobFormat.Pkcs8PrivateBlob), out _);

                Assert.Equal(keySize, exported.KeySize);
            }
        }

        [Theory]
        [InlineData(KeyEstablishment.ECDsa.KeyUsage.CertifiateAuthority, CngKeyUsages.Signing)]
        [InlineData(KeyEstablishment.ECDsa.KeyUsage.EndEntity, CngKeyUsages.Signing | CngKeyUsages.Decryption | CngKeyUsages.KeyAgreement)]
        [InlineData(KeyEstablishment.ECDsa.KeyUsage.Unknown, CngKeyUsages.AllUsages)]
        public void CreateKeyTakesTheKeyUsageFromTheUsage(KeyEstablishment.ECDsa.KeyUsage usage, CngKeyUsages expected)
        {
            using (var key = KeyEstablishment.ECDsa.CreateKey(usage))
            {
                Assert.Equal((int)expected, BitConverter.ToInt32(key.GetProperty("Key Usage", CngPropertyOptions.None).GetValue(), 0));
            }
        }
    }
}
