/*
 * Creates machine-wide persisted RSA keys in CNG, exports a key pair as a PKCS#8 blob, and wraps
 * or unwraps symmetric keys with RSA-OAEP using a certificate's public or private key. Key
 * creation, export, wrapping and unwrapping log a warning and return null instead of throwing.
 */
using System;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Valvivio.Cryptography.KeyEstablishment
{
    public static class RSA
    {
        /// <summary>
        /// Each value is the RSA modulus length in bits that CreateKey passes to CNG; the names
        /// give the comparable symmetric security strength.
        /// </summary>
        public enum SecurityStrength
        {
            ComparableTo80Bits = 1024,
            ComparableTo112Bits = 2048,
            ComparableTo128Bits = 3072,
            ComparableTo192Bits = 7680,
            ComparableTo256Bits = 15360
        }

        /// <summary>
        /// Create an appropriately stored key for RSA Cryptography
        /// </summary>
        /// <param name="strength">SecurityStrength Enum</param>
        public static CngKey CreateKey(SecurityStrength strength)
        {
            CngKey key = null;
            // Plaintext export is allowed so CreateKeyPairBlobAsync can export an unencrypted
            // PKCS#8 private blob; MachineKey stores the key for the machine rather than the
            // current user.
            CngKeyCreationParameters parameters = new CngKeyCreationParameters()
            {
                ExportPolicy = CngExportPolicies.AllowExport | CngExportPolicies.AllowPlaintextExport,
                KeyUsage = CngKeyUsages.Decryption | CngKeyUsages.KeyAgreement,
                KeyCreationOptions = CngKeyCreationOptions.MachineKey
            };

            // The "Length" property carries the key size as four bytes, so ComparableTo112Bits
            // becomes a 2048-bit key.
            var cngkeysize = new CngProperty("Length", BitConverter.GetBytes((int)strength), CngPropertyOptions.None);
            parameters.Parameters.Add(cngkeysize);

            try
            {
                // A new braced, upper-cased GUID names each key, so each call asks CNG for a fresh
                // key name.
                key = CngKey.Create(CngAlgorithm.Rsa, Guid.NewGuid().ToString("B").ToUpper(), parameters);
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            if (key != null)
            {
                // Grants authenticated users read access to the key file; this runs only when
                // creation succeeded.
                key.SetFileAccess(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), CryptoKeyRights.GenericRead, AccessControlType.Allow);
            }

            return key;
        }

        /// <summary>
        /// Create an RSA Key Pair
        /// </summary>
        /// <param name="strength">SecurityStrength Enum</param>
        /// <returns>RSACng</returns>
        public static RSACng CreateKeyPair(SecurityStrength strength)
        {
            RSACng keyPair = null;

            try
            {
                using (CngKey key = RSA.CreateKey(strength))
                {
                    // If CreateKey returned null, this constructor throws, which is caught below
                    // and yields null.
                    keyPair = new RSACng(key);
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return keyPair;
        }

        /// <summary>
        /// Creates an RSA Cryptographic Key for use where a blob string is required
        /// </summary>
        /// <param name="strength">SecurityStrength Enum</param>
        /// <returns>byte[]</returns>
        public static async Task<byte[]> CreateKeyPairBlobAsync(SecurityStrength strength)
        {
            byte[] keyBytes = null;

            try
            {
                using (RSACng key = RSA.CreateKeyPair(strength))
                {
                    // Export runs on a thread-pool thread; if the key pair is null, the access
                    // throws inside the task, is rethrown by await and caught, giving null.
                    keyBytes = await Task.Run(() => key.Key.Export(CngKeyBlobFormat.Pkcs8PrivateBlob));
                    // Deleting the persisted machine key after export leaves the blob as the only
                    // copy of the private key.
                    key.Key.Delete();
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return keyBytes;
        }

        /// <summary>
        /// Encrypt a symmetric key via RSA Asymmetric Cryptography and encoding to Base64 string
        /// </summary>
        /// <param name="certificate">X509 Certificate</param>
        /// <param name="aesKey">byte[] [32]</param>
        /// <returns>string (Base64)</returns>
        public static string EncryptExchangeKey(X509Certificate2 certificate, byte[] aesKey)
        {
            string data = null;

            try
            {
                // Uses OAEP padding with the certificate's public key; the Base64 output is the
                // text form that DecryptExchangeKey expects.
                data = Convert.ToBase64String(new RSAOAEPKeyExchangeFormatter(certificate.PublicKey.Key).CreateKeyExchange(aesKey));
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return data;
        }

        /// <summary>
        /// Decrypts a symmetric key via RSA Asymmetric Cryptography from Base64 encoded string
        /// </summary>
        /// <param name="certificate">X509 Certificate</param>
        /// <param name="data">string (Base64)</param>
        /// <returns>byte[] [32]</returns>
        public static byte[] DecryptExchangeKey(X509Certificate2 certificate, string data)
        {
            byte[] aesKey = null;

            try
            {
                byte[] exchangedKey = Convert.FromBase64String(data);

                // Needs a certificate holding the matching RSA private key; malformed Base64 or a
                // wrong key throws and is logged, returning null.
                aesKey = new RSAOAEPKeyExchangeDeformatter(certificate.GetRSAPrivateKey()).DecryptKeyExchange(exchangedKey);
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return aesKey;
        }
    }
}
