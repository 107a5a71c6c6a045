/*
 * Runs the library end to end: issues an RSA certificate for args[0] under the root CA and writes
 * it to the temp folder, passes an AES key between two AesCng instances through that certificate,
 * encrypts and decrypts args[1] with them, and prints a salted hash of args[1].
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Valvivio.Cryptography.DataIntegrity;
using Valvivio.Cryptography.DataPrivacy;
using RSA = Valvivio.Cryptography.KeyEstablishment.RSA;
using X509Certificate = Valvivio.Cryptography.Certificates.X509Certificate;

namespace Valvivio.Cryptography.Example
{
    public static class Program
    {
        /// <summary>
        /// Issues a certificate for the subject under the root CA, sends an AES key through it and encrypts and hashes the message
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // Any argument count other than two prints the usage and exits with 1.
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- \"<subject>\" \"<message>\"");
                return 1;
            }

            X509Certificate2 root = X509Certificate.CreateRootCertificate();
            // Putting the root in the store makes later CreateRootCertificate calls give back this
            // same root.
            X509Certificate.Export(root);
            Console.WriteLine("Root CA:      {0}, issued by {1} ({2})", root.Subject, root.Issuer, root.Thumbprint);

            // ComparableTo112Bits gives a 2048-bit RSA key, and with no years argument the
            // certificate is valid for two years.
            X509Certificate2 certificate = await X509Certificate.CreateRSACertificateAsync(root, args[0], RSA.SecurityStrength.ComparableTo112Bits);
            Console.WriteLine("Certificate:  {0}, issued by {1}", certificate.Subject, certificate.Issuer);

            string file = Path.Combine(Path.GetTempPath(), certificate.Thumbprint);
            X509Certificate.Export(certificate, file + ".cer");
            X509Certificate.Export(certificate, file + ".pfx", "example");
            Console.WriteLine("Written:      {0}.cer and {0}.pfx (password \"example\")", file);

            using (AesCng sender = new AesCng())
            using (AesCng receiver = new AesCng())
            {
                // The AES key is encrypted with the certificate's RSA key into a string and then
                // decrypted back. The IV does not go this way and is copied directly instead.
                string exchangeKey = RSA.EncryptExchangeKey(certificate, sender.Key);
                receiver.Key = RSA.DecryptExchangeKey(certificate, exchangeKey);
                receiver.IV = sender.IV;
                Console.WriteLine("AES key:      came back {0}", receiver.Key.AsSpan().SequenceEqual(sender.Key) ? "equal" : "different");

                byte[] encrypted = AES.Encrypt(sender, args[1]);
                Console.WriteLine("Encrypted:    {0}", Convert.ToBase64String(encrypted));
                Console.WriteLine("Decrypted:    \"{0}\"", AES.Decrypt(receiver, encrypted));
            }

            // HashPassword gives the Base64 SHA-512 of the salt's Base64 text followed by the
            // message, both encoded as UTF-8.
            string salt = Hashing.GenerateSalt(32);
            Console.WriteLine("Salt:         {0}", salt);
            Console.WriteLine("Salted hash:  {0}", Hashing.HashPassword(args[1], salt));
            return 0;
        }
    }
}
