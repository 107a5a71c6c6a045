// Stand-in for Windows' AesCng: encryptors and decryptors come from .NET's portable Aes.
// Outside any namespace, so that callers' "new AesCng()" is not ambiguous with .NET's own AesCng.
using System.Security.Cryptography;

public sealed class AesCng : Aes
{
    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
        using (Aes aes = CreateAes())
        {
            return aes.CreateEncryptor(rgbKey, rgbIV);
        }
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
        using (Aes aes = CreateAes())
        {
            return aes.CreateDecryptor(rgbKey, rgbIV);
        }
    }

    public override void GenerateIV()
    {
        IVValue = RandomNumberGenerator.GetBytes(BlockSizeValue / 8);
    }

    public override void GenerateKey()
    {
        KeyValue = RandomNumberGenerator.GetBytes(KeySizeValue / 8);
    }

    private Aes CreateAes()
    {
        Aes aes = Aes.Create();
        aes.Mode = Mode;
        aes.Padding = Padding;
        aes.FeedbackSize = FeedbackSize;
        return aes;
    }
}
