using System;
using System.Security.Cryptography;
using System.Xml;

internal static class CryptoHelper
{
    internal static RSACryptoServiceProvider wqb()
    {
        return new RSACryptoServiceProvider();
    }

    internal static void wpu(RSACryptoServiceProvider provider, XmlReader reader, string elementName)
    {
        provider.FromXmlString(reader.ReadElementString(elementName));
    }

    internal static byte[] wpr(XmlReader reader, string elementName)
    {
        return Convert.FromBase64String(reader.ReadElementString(elementName));
    }

    internal static void wpt(RSACryptoServiceProvider provider, XmlWriter writer, string elementName, bool includePrivateParameters)
    {
        if (includePrivateParameters)
            writer.WriteElementString("PrivateKey", provider.ToXmlString(true));
    }
}
