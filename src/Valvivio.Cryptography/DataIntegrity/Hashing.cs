using System;
using System.Text;
using System.Security.Cryptography;

namespace Valvivio.Cryptography.DataIntegrity
{
    public static class Hashing
    {
        /// <summary>
        /// Generate a cryptographically secure salt for a hashed cryptosystem (used mostly in Password hashing)
        /// </summary>
        /// <param name="saltSize">The size of the salt byte[] 256/512/1024 Bytes (2048/4096/8192 bits)</param>
        /// <returns>Base64 encoded string of random bytes</returns>
        public static string GenerateSalt(int saltSize)
        {
            // saltSize counts bytes. The Base64 result is longer, for example 256 bytes give 344
            // characters.
            RNGCryptoServiceProvider prng = new RNGCryptoServiceProvider();
            byte[] salt = new byte[saltSize];
            prng.GetBytes(salt);
            return Convert.ToBase64String(salt);
        }

        /// <summary>
        /// Generate a hash of a given string
        /// </summary>
        /// <param name="clearData">Input, Plain Text</param>
        /// <returns>Base64 encoded SHA-512 hash</returns>
        public static string HashString(string clearData)
        {
            SHA512Cng sha = new SHA512Cng();
            // UTF-8 bytes are hashed; the 64-byte SHA-512 result encodes to 88 Base64 characters.
            byte[] clearBytes = Encoding.UTF8.GetBytes(clearData);
            return Convert.ToBase64String(sha.ComputeHash(clearBytes));
        }

        /// <summary>
        /// Generate a hash of a plaintext password
        /// </summary>
        /// <returns>Salted hash</returns>
        public static string HashPassword(string clearData, string salt)
        {
            // The salt string is prepended to the password. Verifying needs the same salt string
            // and the same order.
            return HashString(salt + clearData);
        }
    }
}
