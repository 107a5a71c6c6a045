/*
 * Encrypts a string to bytes and decrypts bytes back to a string with a caller-supplied AesCng,
 * whose key, IV, mode and padding must match on both sides; failures are logged as warnings rather
 * than thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Valvivio.Cryptography.DataPrivacy
{
    public static class AES
    {
        /// <summary>
        /// Core encryption method for the library
        /// </summary>
        /// <param name="aesCng">AesCng Object</param>
        /// <param name="input">String input</param>
        /// <returns>Encrypted byte[]</returns>
        public static byte[] Encrypt(AesCng aesCng, string input)
        {
            // Stays empty if anything throws, so callers receive a zero-length array rather than
            // an exception.
            byte[] encrypted = new byte[0];
            ICryptoTransform encrypt = aesCng.CreateEncryptor();

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encrypt, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(input);
                        }
                    }

                    // Read only after the writer and crypto stream are disposed, because disposing
                    // them flushes the final padded block; reading inside them would miss it.
                    encrypted = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return encrypted;
        }

        /// <summary>
        /// Core decryption method for the library
        /// </summary>
        /// <param name="aesCng">AesCng Object</param>
        /// <param name="input">byte[] input</param>
        /// <returns>Decrypted string</returns>
        public static string Decrypt(AesCng aesCng, byte[] input)
        {
            // Remains null when decryption fails, for example with a wrong key, IV or padding.
            string plaintext = null;
            ICryptoTransform decrypt = aesCng.CreateDecryptor();

            try
            {
                using (MemoryStream ms = new MemoryStream(input))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decrypt, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                        {
                            // StreamReader defaults to UTF-8, matching the StreamWriter default
                            // used by Encrypt.
                            plaintext = sr.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.WriteWarning(ex.ToString());
            }

            return plaintext;
        }
    }
}
