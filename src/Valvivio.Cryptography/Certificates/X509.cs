using System;
using System.IO;
using System.Threading.Tasks;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Valvivio.Cryptography.Certificates
{
    /// <summary>
    /// Helpers that create, store, find and remove certificates. Every store used here is in the
    /// LocalMachine location.
    /// </summary>
    public static class X509Certificate
    {
        /// <summary>
        /// Generate a new self-signed root certificate, or return one already in the 'Trusted Root Certification Authorities' store.
        /// </summary>
        public static X509Certificate2 CreateRootCertificate()
        {
            // This one name serves as both the lookup key in the Root store and the subject of a
            // new root, so later calls find the stored root instead of making another.
            const string subjectName = "CN=Example .Net Root CA, OU=Example Unit, O=Example Org, L=Springfield, S=ON, C=CA";

            // Returns null when nothing matches or more than one certificate matches. Only then is
            // a new root made. The new root is not stored here; Export puts self-signed
            // certificates in Root.
            X509Certificate2 rootCert = X509Certificate.Import(subjectName, StoreName.Root);

            if (rootCert != null)
            {
                return rootCert;
            }
            else
            {
                var rootKey = KeyEstablishment.ECDsa.CreateKeyPair(KeyEstablishment.ECDsa.KeyUsage.CertifiateAuthority, 384);

                var rootRequest = new CertificateRequest(subjectName, rootKey, HashAlgorithmName.SHA256);

                // CA flag set with no path-length limit, because hasPathLengthConstraint is false
                // and the 0 is ignored. The extension is marked critical.
                rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                // The subject key identifier is derived from the public key, so certificates
                // issued by this root can refer to it.
                rootRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(rootRequest.PublicKey, false));
                rootRequest.CertificateExtensions.Add(
                    new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign|X509KeyUsageFlags.KeyCertSign, false));

                // Valid for 100 years from now. CreateSelfSigned returns a certificate that
                // already holds the private key, which later signing needs.
                return rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(100));
            }
        }

        /// <summary>
        /// Creates a new end-entity certificate under the specified Root CA.
        /// </summary>
        /// <param name="caCertificate">Root Certificate (signed)</param>
        /// <param name="subjectName">Full Distinguished Name</param>
        /// <returns>Non-exportable certificate with private ECDSA key for key agreement and encipherment</returns>
        public static X509Certificate2 CreateEndEntityCertificate(X509Certificate2 caCertificate, string subjectName)
        {
            // KeyUsage.Unknown maps to CngKeyUsages.AllUsages in ECDsa.CreateKey, not to the
            // narrower EndEntity set.
            var endEntityKey = KeyEstablishment.ECDsa.CreateKeyPair(KeyEstablishment.ECDsa.KeyUsage.Unknown, 384);

            var endEntityRequest = new CertificateRequest(subjectName, endEntityKey, HashAlgorithmName.SHA256);

            // Not a CA; the path length is ignored. The extension is critical.
            endEntityRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            endEntityRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(endEntityRequest.PublicKey, false));
            endEntityRequest.CertificateExtensions.Add(
                new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment|X509KeyUsageFlags.DigitalSignature, false));

            RNGCryptoServiceProvider randomCsp = new RNGCryptoServiceProvider();

            // RFC 5280 allows serial numbers of at most 20 octets.
            var serialNumberBytes = new byte[20];
            randomCsp.GetBytes(serialNumberBytes);
            // Clearing the top bit keeps the big-endian serial positive, for example a first byte
            // of 0xC3 becomes 0x43.
            serialNumberBytes[0] &= 0b0111_1111;

            // Signs with caCertificate's private key, so it must hold one.
            // CertificateRequest.Create also rejects a validity end later than the issuer's
            // NotAfter; 2 years fits inside a 100-year root.
            var endEntityCertificate = endEntityRequest.Create(caCertificate, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(2), serialNumberBytes);

            // The issued certificate carries only the public key. CopyWithPrivateKey returns a new
            // instance bound to endEntityKey.
            return endEntityCertificate.CopyWithPrivateKey(endEntityKey);
        }

        /// <summary>
        /// Create a new X.509 certificate
        /// </summary>
        /// <param name="caCertificate">Root CA Certificate</param>
        /// <param name="commonName">Subject Distiguished Name</param>
        /// <returns>Non-exportable certificate containing RSA key pair</returns>
        public static async Task<X509Certificate2> CreateRSACertificateAsync(X509Certificate2 caCertificate, string commonName)
        {
            // Default key size is 7680 bits, the value of ComparableTo192Bits.
            return await CreateRSACertificateAsync(caCertificate, commonName, KeyEstablishment.RSA.SecurityStrength.ComparableTo192Bits);
        }

        /// <summary>
        /// Create a new X.509 certificate
        /// </summary>
        /// <param name="caCertificate">Root CA Certificate</param>
        /// <param name="subjectName">Subject Distinguished Name</param>
        /// <param name="strength">SecurityStrength Enum</param>
        /// <returns>Non-exportable certificate containing RSA key pair</returns>
        public static async Task<X509Certificate2> CreateRSACertificateAsync(X509Certificate2 caCertificate, string subjectName, KeyEstablishment.RSA.SecurityStrength strength)
        {
            // Default validity is 2 years.
            return await CreateRSACertificateAsync(caCertificate, subjectName, strength, 2);
        }

        /// <summary>
        /// Create a new X.509 certificate
        /// </summary>
        /// <param name="caCertificate">Root CA Certificate</param>
        /// <param name="subjectName">Subject Distinguished Name</param>
        /// <param name="strength">SecurityStrength Enum</param>
        /// <param name="expirationYears">Number of years the certificate is valid for from issue date</param>
        /// <returns>Non-exportable certificate containing RSA key pair</returns>
        public static async Task<X509Certificate2> CreateRSACertificateAsync(X509Certificate2 caCertificate, string subjectName, KeyEstablishment.RSA.SecurityStrength strength, int expirationYears)
        {
            var certKey = KeyEstablishment.RSA.CreateKeyPair(strength);

            // This constructor needs a padding for an RSA key. The actual signature below comes
            // from the CA's ECDSA generator, not from this key.
            CertificateRequest certReq = new CertificateRequest(subjectName, certKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            certReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            certReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(certReq.PublicKey, false));
            certReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyAgreement | X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment, false));

            var randomCsp = new RNGCryptoServiceProvider();

            byte[] serialNumberBytes = new byte[20];
            randomCsp.GetBytes(serialNumberBytes);
            serialNumberBytes[0] &= 0b0111_1111;

            // The CA must hold an ECDSA private key, as roots from CreateRootCertificate do.
            var signatureGenerator = X509SignatureGenerator.CreateForECDsa(caCertificate.GetECDsaPrivateKey());

            // Signing runs on a thread-pool thread. The issuer name is taken from the CA's
            // subject.
            X509Certificate2 tempCertificate = await Task.Run(() => certReq.Create(caCertificate.SubjectName, signatureGenerator, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(expirationYears), serialNumberBytes));

            return tempCertificate.CopyWithPrivateKey(certKey);
        }

        /// <summary>
        /// Export X509 Certificate to Local Machine Certificate Store
        /// </summary>
        /// <param name="certificate">X509 Certificate to export</param>
        public static void Export(X509Certificate2 certificate)
        {
            Export(certificate, true);
        }

        /// <summary>
        /// Export X509 Certificate to Local Machine Certificate Store
        /// </summary>
        /// <param name="certificate">X509 Certificate to export</param>
        /// <param name="includePrivateKey">Include the certificate's private key in the export</param>
        public static void Export(X509Certificate2 certificate, bool includePrivateKey)
        {
            // Self-signed certificates (Issuer equal to Subject) go to Root, all others to My.
            // RemoveFromStore(X509Certificate2) uses the same rule.
            StoreName storeName = StoreName.My;

            if (certificate.Issuer == certificate.Subject)
            {
                storeName = StoreName.Root;
            }

            X509Certificate2 tempCertificate;
            // Reloading from RawData gives a copy without the private key. EphemeralKeySet keeps
            // no key material on disk for that copy.
            if (certificate.HasPrivateKey && (includePrivateKey == false))
            {
                tempCertificate = new X509Certificate2(certificate.RawData, string.Empty, X509KeyStorageFlags.EphemeralKeySet);
            }
            else
            {
                tempCertificate = certificate;
            }

            try
            {
                using (X509Store store = new X509Store(storeName, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                    // An existing certificate with the same DN is never replaced. validOnly is
                    // true, so an expired or untrusted certificate with that DN does not block the
                    // add.
                    var certificates = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, certificate.SubjectName.Name, true);

                    if (certificates.Count == 0)
                    {
                        store.Add(tempCertificate);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, for example missing rights to the LocalMachine store;
                // the caller gets no signal.
                Logging.WriteWarning(ex.ToString());
            }
        }

        /// <summary>
        /// Export X509 Certificate 
        /// </summary>
        /// <param name="certificate">X509Certificate Certificate to export</param>
        /// <param name="file">Export path</param>
        public static void Export(X509Certificate2 certificate, string file)
        {
            try
            {
                // X509ContentType.Cert writes only the DER public certificate, never the private
                // key. FileMode.Create overwrites an existing file.
                byte[] data = certificate.Export(X509ContentType.Cert);

                using (FileStream stream = new FileStream(file, FileMode.Create))
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }
        }

        /// <summary>
        /// Export X509 Certificate and Private Key
        /// </summary> 
        /// <param name="certificate">X509 Certificate to be exported</param>
        /// <param name="file">Exported file path</param>
        /// <param name="password">Exported file passphrase</param>
        public static void Export(X509Certificate2 certificate, string file, string password)
        {
            try
            {
                // The PFX includes the private key when the certificate has one and it is
                // exportable, protected by password.
                byte[] data = certificate.Export(X509ContentType.Pfx, password);

                using (FileStream stream = new FileStream(file, FileMode.Create))
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }
        }

        /// <summary>
        /// Export X509 Certificate and Private Key
        /// </summary> 
        /// <param name="certificate">X509 Certificate to be exported</param>
        /// <param name="file">Exported file path</param>
        /// <param name="password">SecureString reference</param>
        public static void Export(X509Certificate2 certificate, string file, SecureString password)
        {
            try
            {
                byte[] data = certificate.Export(X509ContentType.Pfx, password);

                using (FileStream stream = new FileStream(file, FileMode.Create))
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }
        }

        /// <summary>
        /// Import X509Certificate
        /// </summary>
        /// <param name="subjectName">Exact subject field matching (Subject or Common Name)</param>
        /// <returns>X509Certificate2</returns>
        public static X509Certificate2 Import(string subjectName)
        {
            return Import(subjectName, StoreName.My);
        }

        /// <summary>
        /// Import X509Certificate
        /// </summary>
        /// <param name="subjectName">Exact subject field matching (Subject or Common Name)</param>
        /// <param name="storeName">StoreName Enum</param>
        /// <returns>X509Certificate</returns>
        public static X509Certificate2 Import(string subjectName, StoreName storeName)
        {
            return Import(subjectName, storeName, X509FindType.FindBySubjectName);
        }

        /// <summary>
        /// Import X509Certificate
        /// </summary>
        /// <param name="subjectValue">Exact subject field matching (Subject or Common Name)</param>
        /// <param name="findType">X509FindType Enum</param>
        /// <returns>X509Certificate</returns>
        public static X509Certificate2 Import(string subjectValue, X509FindType findType)
        {
            return Import(subjectValue, StoreName.My, findType);
        }

        /// <summary>
        /// Import X509 Certificate
        /// </summary>
        /// <param name="subjectValue">Exact subject field matching (DN or Common Name)</param>
        /// <param name="storeName">StoreName Enum</param>
        /// <param name="findType">X509FindType Enum</param>
        /// <returns>X509Certificate2</returns>
        public static X509Certificate2 Import(string subjectValue, StoreName storeName, X509FindType findType)
        {
            X509Certificate2 certificate = null;
            // Opening with only OpenExistingOnly gives read-only access. The store must already
            // exist.
            using (X509Store store = new X509Store(storeName, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.OpenExistingOnly);
                // validOnly is true, so expired or chain-invalid certificates are never returned.
                var certificates = store.Certificates.Find(findType, subjectValue, true);

                // Zero or several matches both leave certificate null.
                if (certificates.Count == 1)
                {
                    certificate = certificates[0];
                }

                // A subject-name search that finds nothing, or finds more than one, falls back to
                // an exact distinguished-name search.
                if ((certificate == null) && (findType == X509FindType.FindBySubjectName))
                {
                    certificates = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectValue, true);

                    if (certificates.Count == 1)
                    {
                        certificate = certificates[0];
                    }
                }
            }

            return certificate;
        }
        
        /// <summary>
        /// Remove an X509Certificate
        /// </summary>
        /// <param name="certificate">X509 Certificate object</param>
        /// <returns>Boolean on operation result</returns>
        public static bool RemoveFromStore(X509Certificate2 certificate)
        {
            bool isSuccess = false;
            try
            {
                using (X509Store store = new X509Store(certificate.Issuer == certificate.Subject ? StoreName.Root : StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                    store.Remove(certificate);
                }
                // true means only that no exception was thrown.
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return isSuccess;
        }

        /// <summary>
        /// Remove an X509Certificate
        /// </summary>
        /// <param name="subjectValue">Exact subject field matching (Subject or Common Name)</param>
        /// <returns>Boolean on operation result</returns>
        public static bool RemoveFromStore(string subjectValue)
        {
            return RemoveFromStore(subjectValue, X509FindType.FindBySubjectName);
        }

        /// <summary>
        /// Remove an X509Certificate
        /// </summary>
        /// <param name="subjectValue">Exact subject field matching (DN or Common Name)</param>
        /// <param name="findType">X509FindType Enum</param>
        /// <returns>Boolean on operation result</returns>
        public static bool RemoveFromStore(string subjectValue, X509FindType findType)
        {
            bool isSuccess = false;
            try
            {
                // With no store name given, this store is My.
                using (X509Store store = new X509Store(StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                    var collection = store.Certificates.Find(findType, subjectValue, true);

                    // Nothing is removed unless exactly one valid certificate matches.
                    X509Certificate2 certificate = collection.Count == 1 ? collection[0] : null;

                    if ((certificate == null) && (findType == X509FindType.FindBySubjectName))
                    {
                        collection = store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, subjectValue, true);

                        certificate = collection.Count == 1 ? collection[0] : null;
                    }

                    if (certificate != null)
                    {
                        store.Remove(certificate);
                        isSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return isSuccess;
        }
    }
}
