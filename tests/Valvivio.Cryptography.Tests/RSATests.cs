/*
 * Checks KeyEstablishment.RSA: key size follows the strength (80 bits gives 1024, 112 gives 2048),
 * and the async blob is a PKCS#8 private key. An AES key encrypted through a certificate decrypts
 * back unchanged, while undecodable text gives null and a warning.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Valvivio.Cryptography.Certificates;
using Xunit;
using static Valvivio.Cryptography.KeyEstablishment.RSA;

namespace Valvivio.Cryptography.Tests
{
    public class RSATests
    {
        [Fact]
        public void CreateKeyPairTakesTheSizeFromTheStrength()
        {
            using (var keyPair = CreateKeyPair(SecurityStrength.ComparableTo80Bits))
            {
                Assert.Equal(1024, keyPair.KeySize);
            }
        }

        [Fact]
        public async Task CreateKeyPairBlobAsyncGivesPkcs8PrivateKey()
        {
            byte[] blob = await CreateKeyPairBlobAsync(SecurityStrength.ComparableTo112Bits);

            using (System.Security.Cryptography.RSA key = System.Security.Cryptography.RSA.Create())
            {
                // ImportPkcs8PrivateKey throws unless the blob is PKCS#8, so a successful import
                // shows the format.
                key.ImportPkcs8PrivateKey(blob, out _);

                Assert.Equal(2048, key.KeySize);
            }
        }

        [Fact]
        public async Task ExchangeKeyComesBackThroughTheCertificate()
        {
            // A fresh certificate under the root carries the private key that decrypting the
            // exchange key needs.
            var certificate = await X509Certificate.CreateRSACertificateAsync(X509Certificate.CreateRootCertificate(), "CN=exchange.valvivio.test", SecurityStrength.ComparableTo112Bits);
            byte[] aesKey = RandomNumberGenerator.GetBytes(32);

            string data = EncryptExchangeKey(certificate, aesKey);

            Assert.Equal(aesKey, DecryptExchangeKey(certificate, data));
        }

        [Fact]
        public async Task DecryptExchangeKeyOfUndecodableDataGivesNullAndWarns()
        {
            var certificate = await X509Certificate.CreateRSACertificateAsync(X509Certificate.CreateRootCertificate(), "CN=exchange.valvivio.test", SecurityStrength.ComparableTo112Bits);
            byte[] aesKey = null;

            // The text is not valid Base64, and the method warns on standard error and returns
            // null rather than throwing.
            string warnings = Warnings.Capture(() => aesKey = DecryptExchangeKey(certificate, "not Base64!"));

            Assert.Null(aesKey);
            Assert.Contains(Warnings.Warning, warnings);
        }
    }
}
