using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Valvivio.Cryptography.KeyEstablishment
{
    public static class ECDsa
    {
        public enum KeyUsage
        {
            Unknown,
            CertifiateAuthority,
            EndEntity
        }

        /// <summary>
        /// Create an appropriately stored key for Elliptic Curve Cryptography
        /// </summary>
        /// <returns>CngKey</returns>
        public static CngKey CreateKey()
        {
            return CreateKey(KeyUsage.Unknown, 384);
        }

        /// <summary>
        /// Create an appropriately stored key for Elliptic Curve Cryptography
        /// </summary>
        /// <param name="usage">KeyUsage Enum</param>
        /// <returns>CngKey</returns>
        public static CngKey CreateKey(KeyUsage usage)
        {
            return CreateKey(usage, 384);
        }

        /// <summary>
        /// Create an appropriately stored key for Elliptic Curve Cryptography
        /// </summary>
        /// <param name="prime">Integer security strength</param>
        /// <returns>CngKey</returns>
        public static CngKey CreateKey(int prime)
        {
            return CreateKey(KeyUsage.Unknown, prime);
        }

        /// <summary>
        /// Create an appropriately stored key for Elliptic Curve Cryptography
        /// </summary>
        /// <param name="usage">KeyUsage Enum</param>
        /// <param name="prime">Integer security strength</param>
        /// <returns>CngKey</returns>
        public static CngKey CreateKey(KeyUsage usage, int prime)
        {
            // Failures are logged and null is returned, never thrown.
            CngKey key = null;

            // Export, including plaintext export, is allowed. RSA.CreateKeyPairBlobAsync depends
            // on this for its RSA keys.
            CngKeyCreationParameters parameters = new CngKeyCreationParameters()
            {
                ExportPolicy = CngExportPolicies.AllowExport | CngExportPolicies.AllowPlaintextExport,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey
            };

            // CA keys may only sign. Unknown and any undefined value get all usages.
            switch (usage)
            {
                case KeyUsage.CertifiateAuthority:
                    parameters.KeyUsage = CngKeyUsages.Signing;
                    break;
                case KeyUsage.EndEntity:
                    parameters.KeyUsage = CngKeyUsages.Signing | CngKeyUsages.Decryption | CngKeyUsages.KeyAgreement;
                    break;
                default:
                    parameters.KeyUsage = CngKeyUsages.AllUsages;
                    break;
            }

            CngAlgorithm algorithm;
            // 256 selects P-256 and 512 selects P-521. Every other value, including 521, selects
            // P-384.
            switch (prime)
            {
                case 256:
                    algorithm = CngAlgorithm.ECDsaP256;
                    break;
                case 512:
                    algorithm = CngAlgorithm.ECDsaP521;
                    break;
                default:
                    algorithm = CngAlgorithm.ECDsaP384;
                    break;
            }

            try
            {
                // A new brace-wrapped, upper-case GUID names every key, so each call persists a
                // separate machine-wide key that outlives the process until deleted.
                key = CngKey.Create(algorithm, Guid.NewGuid().ToString("B").ToUpper(), parameters);
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            if (key != null)
            {
                // Adds read access for Authenticated Users to the key file, on top of the entries
                // it already has.
                key.SetFileAccess(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), CryptoKeyRights.GenericRead, AccessControlType.Allow);
            }

            return key;
        }

        /// <summary>
        /// Create a set of new keys for Elliptice Curve Cryptography
        /// </summary>
        /// <param name="usage">KeyUsage Enum</param>
        /// <param name="prime">Integer security strength</param>
        /// <returns>ECDSACng Public/Private keypair</returns>
        public static ECDsaCng CreateKeyPair(KeyUsage usage, int prime)
        {
            // Returns null on failure. The X509 methods pass this result straight to
            // CertificateRequest.
            ECDsaCng keyPair = null;

            try
            {
                // ECDsaCng keeps its own handle, so disposing this one leaves the pair usable. The
                // persisted key itself is not deleted.
                using (CngKey key = ECDsa.CreateKey(usage, prime))
                {
                    keyPair = new ECDsaCng(key);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return keyPair;
        }
    }
}
