// Stand-in for Windows CNG (CngKey, ECDsaCng, RSACng, SHA512Cng), which .NET on Linux does not provide.
// Keys live in memory, with the creation parameters' properties, "Key Usage" and "Security Descr", and the work is handed on to .NET's portable ECDsa, RSA and SHA-512.
using System.Collections.Generic;

namespace System.Security.Cryptography
{
    public sealed class CngKey : IDisposable
    {
        private readonly Dictionary<string, CngProperty> properties = new Dictionary<string, CngProperty>();

        private CngKey(string keyName)
        {
            KeyName = keyName;
        }

        public string KeyName { get; }

        internal AsymmetricAlgorithm Algorithm { get; private set; }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            CngKey key = new CngKey(keyName);
            foreach (CngProperty property in creationParameters.Parameters)
            {
                key.SetProperty(property);
            }
            CngKeyUsages usage = creationParameters.KeyUsage.GetValueOrDefault(CngKeyUsages.AllUsages);
            key.SetProperty(new CngProperty("Key Usage", BitConverter.GetBytes((int)usage), CngPropertyOptions.None));
            key.SetProperty(new CngProperty("Security Descr", Text.Encoding.UTF8.GetBytes("D:"), CngPropertyOptions.None));

            if (algorithm == CngAlgorithm.ECDsaP256)
            {
                key.Algorithm = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            }
            else if (algorithm == CngAlgorithm.ECDsaP384)
            {
                key.Algorithm = ECDsa.Create(ECCurve.NamedCurves.nistP384);
            }
            else if (algorithm == CngAlgorithm.ECDsaP521)
            {
                key.Algorithm = ECDsa.Create(ECCurve.NamedCurves.nistP521);
            }
            else if (algorithm == CngAlgorithm.Rsa)
            {
                key.Algorithm = RSA.Create(BitConverter.ToInt32(key.GetProperty("Length", CngPropertyOptions.None).GetValue(), 0));
            }
            else
            {
                throw new NotSupportedException("The stand-in CngKey does not make " + algorithm.Algorithm + " keys.");
            }
            return key;
        }

        public CngProperty GetProperty(string name, CngPropertyOptions options)
        {
            if (!properties.TryGetValue(name, out CngProperty property))
            {
                throw new CryptographicException("The key has no property " + name + ".");
            }
            return property;
        }

        public void SetProperty(CngProperty property)
        {
            properties[property.Name] = property;
        }

        public byte[] Export(CngKeyBlobFormat format)
        {
            if (format != CngKeyBlobFormat.Pkcs8PrivateBlob)
            {
                throw new NotSupportedException("The stand-in CngKey exports PKCS#8 private blobs only.");
            }
            // This stub exports the key whatever its export policy, whereas .NET's CngKey on
            // Windows refuses a plaintext PKCS#8 export unless the key allows plaintext export.
            return Algorithm.ExportPkcs8PrivateKey();
        }

        public void Delete()
        {
            // Nothing is stored outside memory: deleting the key only releases it.
            Dispose();
        }

        public void Dispose()
        {
            // The key lives in memory: the ECDsaCng or RSACng made from it keep using it, as their own handle does on Windows.
        }
    }

    public sealed class ECDsaCng : ECDsa
    {
        private readonly ECDsa key;

        public ECDsaCng(CngKey key)
        {
            this.key = (ECDsa)key.Algorithm;
            KeySizeValue = this.key.KeySize;
        }

        public override byte[] SignHash(byte[] hash)
        {
            return key.SignHash(hash);
        }

        public override bool VerifyHash(byte[] hash, byte[] signature)
        {
            return key.VerifyHash(hash, signature);
        }

        public override ECParameters ExportParameters(bool includePrivateParameters)
        {
            return key.ExportParameters(includePrivateParameters);
        }

        public override ECParameters ExportExplicitParameters(bool includePrivateParameters)
        {
            return key.ExportExplicitParameters(includePrivateParameters);
        }

        public override void ImportParameters(ECParameters parameters)
        {
            key.ImportParameters(parameters);
            KeySizeValue = key.KeySize;
        }
    }

    /// <summary>
    /// Only parameter export and import are handed on here. Encryption, decryption and signing fall
    /// back to .NET's RSA base methods, which throw, whereas the Windows RSACng performs them.
    /// </summary>
    public sealed class RSACng : RSA
    {
        private readonly RSA rsa;

        public RSACng(CngKey key)
        {
            Key = key;
            rsa = (RSA)key.Algorithm;
            KeySizeValue = rsa.KeySize;
        }

        public CngKey Key { get; }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            return rsa.ExportParameters(includePrivateParameters);
        }

        public override void ImportParameters(RSAParameters parameters)
        {
            rsa.ImportParameters(parameters);
            KeySizeValue = rsa.KeySize;
        }
    }

    public sealed class SHA512Cng : SHA512
    {
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);

        public override void Initialize()
        {
            hash.GetHashAndReset();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            hash.AppendData(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            return hash.GetHashAndReset();
        }
    }
}
