/*
 * Checks Hashing: salts are Base64 of the requested number of random bytes. Hashes are Base64
 * SHA-512 of UTF-8 text, with the salt text placed before the password.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Valvivio.Cryptography.DataIntegrity;
using Xunit;

namespace Valvivio.Cryptography.Tests
{
    public class HashingTests
    {
        [Fact]
        public void GenerateSaltGivesSaltSizeRandomBytes()
        {
            byte[] salt = Convert.FromBase64String(Hashing.GenerateSalt(16));

            Assert.Equal(16, salt.Length);
            Assert.NotEqual(Hashing.GenerateSalt(16), Hashing.GenerateSalt(16));
        }

        [Fact]
        public void HashStringGivesBase64Sha512OfUtf8Text()
        {
            Assert.Equal("3a81oZNherrMQXNJriBBMRLm+k6JqX6iCp7u5ktV05ohkpkqJ0/BqDa6PCOj/uu9RU1EI2Q86A4qmslPpUyknw==", Hashing.HashString("abc"));
        }

        [Fact]
        public void HashPasswordHashesSaltThenPassword()
        {
            // The salt is hashed as its Base64 text, not decoded, and the ä makes the UTF-8
            // encoding matter.
            string expected = Convert.ToBase64String(SHA512.HashData(Encoding.UTF8.GetBytes("c2FsdA==pässword")));

            Assert.Equal(expected, Hashing.HashPassword("pässword", "c2FsdA=="));
        }
    }
}
