/*
 * Static helpers that create RSA providers and move an RSA key or a Base64 byte array between a
 * provider and one XML element, using a reader or writer that the caller has already positioned.
 */
using System;
using System.Security.Cryptography;
using System.Xml;

internal static class CryptoHelper
{
    internal static RSACryptoServiceProvider CreateProvider()
    {
        return new RSACryptoServiceProvider();
    }

    internal static void ReadKey(RSACryptoServiceProvider provider, XmlReader reader, string elementName)
    {
        provider.FromXmlString(reader.ReadElementString(elementName));
    }

    internal static byte[] ReadBytes(XmlReader reader, string elementName)
    {
        return Convert.FromBase64String(reader.ReadElementString(elementName));
    }

    internal static void WriteKey(RSACryptoServiceProvider provider, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        // When the flag is false nothing is written; when it is true the key, private parameters
        // included, goes under a PrivateKey element.
        if (includePrivateParameters)
            writer.WriteElementString("PrivateKey", provider.ToXmlString(true));
    }
}
