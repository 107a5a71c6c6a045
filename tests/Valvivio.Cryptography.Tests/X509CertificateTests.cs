/*
 * Checks Certificates.X509Certificate using .NET's own certificate APIs. The root and issued
 * certificates must get the expected keys, extensions, validity and serial numbers. Store export,
 * import and removal must work by certificate, subject, name or find type, and file export must
 * write .cer and .pfx files or warn. Tests share the certificate store, so those that store an
 * end-entity certificate remove it before they end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;
using X509Certificate = Valvivio.Cryptography.Certificates.X509Certificate;
using SecurityStrength = Valvivio.Cryptography.KeyEstablishment.RSA.SecurityStrength;

namespace Valvivio.Cryptography.Tests
{
    public class X509CertificateTests
    {
        /// <summary>
        /// Store lookups are given either this full distinguished name or only the value
        /// store.valvivio.test, and both find the certificate.
        /// </summary>
        private const string Subject = "CN=store.valvivio.test, O=Valvivio Tests";

        [Fact]
        public void CreateRootCertificateIsSelfSignedCertificateAuthority()
        {
            X509Certificate2 root = X509Certificate.CreateRootCertificate();

            Assert.Equal(root.Subject, root.Issuer);
            // A chain that trusts only the root builds for the root itself, as it must for a
            // self-signed certificate.
            Assert.True(IsIssuedBy(root, root));
            Assert.True(root.HasPrivateKey);
            Assert.Equal(384, root.GetECDsaPublicKey().KeySize);
            Assert.True(root.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
            // The key usage must be exactly these two flags, with no other bits set.
            Assert.Equal(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, root.Extensions.OfType<X509KeyUsageExtension>().Single().KeyUsages);
        }

        [Fact]
        public void CreateRootCertificateReturnsTheRootExportedToTheStore()
        {
            X509Certificate2 root = X509Certificate.CreateRootCertificate();
            X509Certificate.Export(root);

            // After Export, the root is found in the store: the second call returns the same
            // thumbprint, with its private key, instead of making a new root.
            X509Certificate2 stored = X509Certificate.CreateRootCertificate();

            Assert.Equal(root.Thumbprint, stored.Thumbprint);
            Assert.True(stored.HasPrivateKey);
        }

        [Fact]
        public void CreateEndEntityCertificateIsSignedByTheRoot()
        {
            X509Certificate2 root = X509Certificate.CreateRootCertificate();

            X509Certificate2 certificate = X509Certificate.CreateEndEntityCertificate(root, Subject);
            byte[] serial = certificate.SerialNumberBytes.ToArray();

            Assert.True(IsIssuedBy(certificate, root));
            Assert.True(certificate.HasPrivateKey);
            Assert.False(certificate.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
            Assert.Equal(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, certificate.Extensions.OfType<X509KeyUsageExtension>().Single().KeyUsages);
            // With no years argument, the certificate is valid for two years from NotBefore.
            Assert.Equal(certificate.NotBefore.AddYears(2), certificate.NotAfter);
            // 20 random bytes with the sign bit cleared; DER drops leading zero bytes.
            Assert.InRange(serial.Length, 17, 20);
            // A first byte below 0x80 keeps the DER INTEGER positive without a 0x00 pad byte, so
            // the length stays at most 20.
            Assert.True(serial[0] < 0x80);
        }

        [Fact]
        public async Task CreateRSACertificateAsyncIsSignedByTheRootForTheYearsGiven()
        {
            X509Certificate2 root = X509Certificate.CreateRootCertificate();

            // The last argument sets the validity in years, and twoYears, made without it, gets
            // two.
            X509Certificate2 certificate = await X509Certificate.CreateRSACertificateAsync(root, "CN=rsa.valvivio.test", SecurityStrength.ComparableTo112Bits, 5);
            X509Certificate2 twoYears = await X509Certificate.CreateRSACertificateAsync(root, "CN=rsa.valvivio.test", SecurityStrength.ComparableTo80Bits);

            Assert.True(IsIssuedBy(certificate, root));
            Assert.True(certificate.HasPrivateKey);
            Assert.Equal(2048, certificate.GetRSAPublicKey().KeySize);
            Assert.Equal(certificate.NotBefore.AddYears(5), certificate.NotAfter);
            Assert.Equal(1024, twoYears.GetRSAPrivateKey().KeySize);
            Assert.Equal(twoYears.NotBefore.AddYears(2), twoYears.NotAfter);
        }

        [Fact]
        public void ImportFindsTheExportedCertificateByNameOrFindType()
        {
            X509Certificate2 root = X509Certificate.CreateRootCertificate();
            X509Certificate2 certificate = X509Certificate.CreateEndEntityCertificate(root, Subject);
            // The root goes into the store too. Export with only the certificate stores it with
            // its private key, as the HasPrivateKey check shows.
            X509Certificate.Export(root);
            X509Certificate.Export(certificate);
            try
            {
                Assert.True(X509Certificate.Import("store.valvivio.test").HasPrivateKey);
                Assert.Equal(certificate.Thumbprint, X509Certificate.Import("store.valvivio.test").Thumbprint);
                Assert.Equal(certificate.Thumbprint, X509Certificate.Import(Subject, StoreName.My).Thumbprint);
                Assert.Equal(certificate.Thumbprint, X509Certificate.Import(certificate.Thumbprint, X509FindType.FindByThumbprint).Thumbprint);
                // Import returns null, not an exception, when no certificate matches.
                Assert.Null(X509Certificate.Import("none.valvivio.test"));
            }
            finally
            {
                // Only the end-entity certificate is removed, and the root is left in the store.
                X509Certificate.RemoveFromStore(certificate);
            }
        }

        [Fact]
        public void ExportWithoutPrivateKeyStoresTheCertificateOnce()
        {
            X509Certificate2 root = X509Certificate.CreateRootCertificate();
            X509Certificate2 certificate = X509Certificate.CreateEndEntityCertificate(root, Subject);
            X509Certificate.Export(root);
            // Passing false exports the certificate without its private key.
            X509Certificate.Export(certificate, false);
            try
            {
                // Once a certificate with this subject is stored, exporting another with the same
                // subject leaves the first in place: Import still gives its thumbprint and no
                // private key.
                X509Certificate.Export(X509Certificate.CreateEndEntityCertificate(root, Subject));

                X509Certificate2 stored = X509Certificate.Import(Subject);

                Assert.Equal(certificate.Thumbprint, stored.Thumbprint);
                Assert.False(stored.HasPrivateKey);
            }
            finally
            {
                X509Certificate.RemoveFromStore(certificate);
            }
        }

        [Fact]
        public void RemoveFromStoreRemovesByCertificateSubjectOrFindType()
        {
            X509Certificate2 root = X509Certificate.CreateRootCertificate();
            X509Certificate.Export(root);
            X509Certificate2 certificate = X509Certificate.CreateEndEntityCertificate(root, Subject);

            X509Certificate.Export(certificate);
            // Each form of RemoveFromStore returns true when it removed a certificate, and the
            // certificate is exported again before each form is tried.
            Assert.True(X509Certificate.RemoveFromStore(certificate));
            Assert.Null(X509Certificate.Import(Subject));

            X509Certificate.Export(certificate);
            Assert.True(X509Certificate.RemoveFromStore("store.valvivio.test"));
            Assert.Null(X509Certificate.Import(Subject));

            X509Certificate.Export(certificate);
            Assert.True(X509Certificate.RemoveFromStore(certificate.Thumbprint, X509FindType.FindByThumbprint));
            Assert.Null(X509Certificate.Import(Subject));
            // With nothing left to match, removal by name returns false.
            Assert.False(X509Certificate.RemoveFromStore("store.valvivio.test"));

            Assert.True(X509Certificate.RemoveFromStore(root));
            Assert.Null(X509Certificate.Import(root.Subject, StoreName.Root));
        }

        [Fact]
        public void ExportToFilesWritesCerAndPfxWithThePrivateKey()
        {
            X509Certificate2 certificate = X509Certificate.CreateEndEntityCertificate(X509Certificate.CreateRootCertificate(), Subject);
            // A fresh temporary folder keeps the three files apart from other runs, and it is
            // deleted at the end of the test.
            string folder = Directory.CreateTempSubdirectory().FullName;

            X509Certificate.Export(certificate, Path.Combine(folder, "a.cer"));
            X509Certificate.Export(certificate, Path.Combine(folder, "a.pfx"), "pass");
            // Here the password is passed as a SecureString made by NetworkCredential, and both
            // .pfx files must load with pass.
            X509Certificate.Export(certificate, Path.Combine(folder, "b.pfx"), new NetworkCredential(string.Empty, "pass").SecurePassword);

            // The .cer file holds exactly the certificate's DER bytes.
            Assert.Equal(certificate.RawData, File.ReadAllBytes(Path.Combine(folder, "a.cer")));
            Assert.True(X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(folder, "a.pfx"), "pass").HasPrivateKey);
            Assert.True(X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(folder, "b.pfx"), "pass").HasPrivateKey);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ExportToUnwritablePathWarnsAndThrowsNothing()
        {
            X509Certificate2 certificate = X509Certificate.CreateEndEntityCertificate(X509Certificate.CreateRootCertificate(), Subject);
            // The random GUID folder does not exist, so the file cannot be written.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "a.cer");

            string warnings = Warnings.Capture(() => X509Certificate.Export(certificate, file));

            // Export reports the failure as a warning on standard error and leaves no file behind.
            Assert.Contains(Warnings.Warning, warnings);
            Assert.False(File.Exists(file));
        }

        /// <summary>
        /// Builds a chain that trusts only the given root and skips revocation, so the result
        /// depends neither on the system trust store nor on revocation data. Build returns false on
        /// any chain error, such as a bad signature or an expired certificate.
        /// </summary>
        private static bool IsIssuedBy(X509Certificate2 certificate, X509Certificate2 root)
        {
            using (X509Chain chain = new X509Chain())
            {
                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                chain.ChainPolicy.CustomTrustStore.Add(root);
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(certificate);
            }
        }
    }
}
