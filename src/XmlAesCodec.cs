/*
 * Encrypts and decrypts an XElement with AES using a process-wide key and IV, set through SetKey
 * and SetIv. Both must be called before either operation, otherwise that operation throws
 * InvalidOperationException. Encryption writes the XML through a CryptoStream into memory.
 * Decryption runs the bytes back through a decrypting stream and parses the result.
 */
using System.Security.Cryptography;
using System.Xml.Linq;

internal static class XmlAesCodec
{
    private static Func<byte[]>? _key;
    private static Func<byte[]>? _iv;

    internal static void SetKey(byte[] key) => _key = () => key;
    internal static void SetIv(byte[] iv) => _iv = () => iv;

    public static byte[] EncryptElement(XElement xElement)
    {
        if (_key == null || _iv == null)
        {
            throw new InvalidOperationException("Encryption key and IV must be set.");
        }

        using var algo        = Aes.Create();
        using var transform   = algo.CreateEncryptor(_key(), _iv());
        using var encryptedMs = new MemoryStream();
        using var cs          = new CryptoStream(encryptedMs, transform, CryptoStreamMode.Write);

        xElement.Save(cs);

        // FlushFinalBlock writes the last padded block; without it the output would be cut short.
        cs.FlushFinalBlock();

        encryptedMs.Position = 0;

        return encryptedMs.ToArray();
    }

    public static XElement DecryptElement(byte[] bytes)
    {
        if (_key == null || _iv == null)
        {
            throw new InvalidOperationException("Encryption key and IV must be set.");
        }

        using var algo      = Aes.Create();
        using var transform = algo.CreateDecryptor(_key(), _iv());

        using var decryptedMs = new MemoryStream();
        using var cs          = new CryptoStream(decryptedMs, transform, CryptoStreamMode.Write);

        cs.Write(bytes);
        // The padding check happens here, so a wrong key or damaged data can throw at this point,
        // which FileXmlRepository.ReadElement catches.
        cs.FlushFinalBlock();
        // The stream is rewound so that XElement.Load parses from the start of the plaintext.
        decryptedMs.Position = 0;

        return XElement.Load(decryptedMs);
    }
}
