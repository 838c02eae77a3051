/*
 * Holds the connection settings for a server together with an RSA provider and a cached public-key
 * modulus and exponent, and moves them to and from an XML element. FromXml parses an element
 * string and hands the reader to ReadFields, while ToXml runs WriteFields into a string. Changing
 * UserName or ServerPort clears the cached key parts. The next read of Modulus or Exponent, which
 * WriteFields always makes, then calls RecordLoader.LoadPublicKey to fill them again.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Xml;

internal class ExportSettings
{
    private string serverAddress;
    private string userName;
    private int serverPort;
    private bool enforceValidation;
    private EntryKind authenticationType;
    private bool useEncryptedCommunication;
    /// <summary>
    /// Replaced with a fresh instance whenever UserName changes, so a key is never carried over to
    /// a different user name.
    /// </summary>
    private RSACryptoServiceProvider signingProvider;
    private byte[] modulus;
    private byte[] exponent;

    /// <summary>
    /// The port starts at 0 and encryption starts on, so validation is off and the kind is CyveTor
    /// by default. These flag defaults are what WriteFields leaves out, so they read back unchanged
    /// into a fresh instance.
    /// </summary>
    public ExportSettings()
    {
        serverPort = 0;
        useEncryptedCommunication = true;
        signingProvider = CryptoHelper.CreateProvider();
    }

    public string ServerAddress
    {
        get { return serverAddress; }
        set { serverAddress = value; }
    }

    public string UserName
    {
        get { return userName; }
        set
        {
            // Assigning the same value is a no-op, so the provider and the cached Modulus and
            // Exponent survive it.
            if (value != userName)
            {
                userName = value;
                signingProvider = CryptoHelper.CreateProvider();
                // Clearing both caches makes the next read of Modulus or Exponent rebuild them
                // through RecordLoader.LoadPublicKey.
                modulus = null;
                exponent = null;
            }
        }
    }

    public int ServerPort
    {
        get { return serverPort; }
        set
        {
            // Accepts 0 through 65535, so 70000 or -1 throws. Moving from 0 to 8080 stores the
            // port and clears both cached key parts, while assigning the same port again changes
            // nothing.
            if (value < IPEndPoint.MinPort || value > IPEndPoint.MaxPort)
                throw new ArgumentOutOfRangeException("value", "Port number is incorrect.");
            if (value != serverPort)
            {
                serverPort = value;
                modulus = null;
                exponent = null;
            }
        }
    }

    public EntryKind AuthenticationType
    {
        get { return authenticationType; }
        set { authenticationType = value; }
    }

    public bool UseEncryptedCommunication
    {
        get { return useEncryptedCommunication; }
        set { useEncryptedCommunication = value; }
    }

    public bool EnforceValidation
    {
        get { return enforceValidation; }
        set { enforceValidation = value; }
    }

    public int Phase
    {
        get
        {
            // Depends only on UseEncryptedCommunication, giving StateMixer.ymi(10) when it is on
            // and StateMixer.ymi(9) when it is off.
            return useEncryptedCommunication ? StateMixer.ymi(10) : StateMixer.ymi(9);
        }
    }

    /// <summary>
    /// A UserName change swaps in a new provider, so a reference taken earlier still points at the
    /// replaced one.
    /// </summary>
    internal RSACryptoServiceProvider SigningProvider
    {
        get { return signingProvider; }
    }

    internal byte[] Modulus
    {
        // Lazily filled: a null value triggers RecordLoader.LoadPublicKey, which is expected to set
        // this field.
        get
        {
            if (modulus == null)
                RecordLoader.LoadPublicKey(this);
            return modulus;
        }
        set { modulus = value; }
    }

    internal byte[] Exponent
    {
        get
        {
            if (exponent == null)
                RecordLoader.LoadPublicKey(this);
            return exponent;
        }
        set { exponent = value; }
    }

    public virtual void FromXml(string xml)
    {
        // Parses the string as an element fragment; with DTD processing prohibited, a DTD in the
        // input makes reading throw.
        XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
        reader.DtdProcessing = DtdProcessing.Prohibit;
        try
        {
            ReadFields(reader);
        }
        finally
        {
            reader.Close();
        }
    }

    public virtual string ToXml(bool includePrivateKey)
    {
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        try
        {
            XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
            WriteFields(xmlWriter, includePrivateKey);
            // Closing the XML writer flushes its buffered output into the string writer, so
            // ToString has to come after it.
            xmlWriter.Close();
            return stringWriter.ToString();
        }
        finally
        {
            stringWriter.Close();
        }
    }

    public virtual void ReadFields(XmlReader reader)
    {
        // Consumes the outer start tag whatever its name, then reads child elements in any order
        // until the end tag. Each element is optional, and an absent one leaves its field as it
        // was.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            switch (reader.Name)
            {
                case "ServerAddress":
                    serverAddress = reader.ReadElementString();
                    continue;
                case "UserName":
                    // Set on the field directly, so unlike the UserName setter this keeps the
                    // current provider and the cached key parts.
                    userName = reader.ReadElementString();
                    continue;
                case "PrivateKey":
                    // The key XML in the element is loaded into the current provider, the one a
                    // later UserName change would replace.
                    CryptoHelper.ReadKey(signingProvider, reader, "PrivateKey");
                    continue;
                case "Modulus":
                    modulus = CryptoHelper.ReadBytes(reader, "Modulus");
                    continue;
                case "Exponent":
                    exponent = CryptoHelper.ReadBytes(reader, "Exponent");
                    continue;
                case "ServerPort":
                    // Parsed with the invariant culture to match how WriteFields emits it. The
                    // value goes straight to the field, skipping the 0..65535 check and the cache
                    // reset in ServerPort.
                    serverPort = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                case "EnforceValidation":
                    // bool.Parse ignores case, so it accepts the True or False that WriteFields
                    // emits.
                    enforceValidation = bool.Parse(reader.ReadElementString());
                    continue;
                case "AuthenticationType":
                    // Parsed by member name, matching the ToString output WriteFields writes; a
                    // name outside EntryKind throws.
                    authenticationType = (EntryKind)Enum.Parse(typeof(EntryKind), reader.ReadElementString());
                    continue;
                case "UseEncryptedCommunication":
                    useEncryptedCommunication = bool.Parse(reader.ReadElementString());
                    continue;
            }
            // Reached only for an element name no case handles, since every handled case continues
            // the loop.
            throw new InvalidOperationException(string.Format("The parameter '{0}' rejected.", reader.Name));
        }
        reader.ReadEndElement();
    }

    public virtual void WriteFields(XmlWriter writer, bool includePrivateKey)
    {
        writer.WriteStartElement("ConnectionInfo");
        writer.WriteElementString("ServerAddress", ServerAddress);
        // UserName and the private key are written only when includePrivateKey is true.
        if (includePrivateKey)
            writer.WriteElementString("UserName", UserName);
        CryptoHelper.WriteKey(SigningProvider, writer, "PublicKey", includePrivateKey);
        writer.WriteElementString("ServerPort",
                                      ServerPort.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Reading these properties runs LoadPublicKey when the caches are null, so writing can
        // trigger a key load.
        writer.WriteElementString("Modulus", System.Convert.ToBase64String(Modulus));
        writer.WriteElementString("Exponent", System.Convert.ToBase64String(Exponent));
        // This and the next two elements appear only when they differ from the constructor
        // defaults: validation on, a kind other than CyveTor, or encryption off.
        if (EnforceValidation)
            writer.WriteElementString("EnforceValidation",
                                          EnforceValidation.ToString(
                                              System.Globalization.CultureInfo.InvariantCulture));
        if (AuthenticationType != default(EntryKind))
            writer.WriteElementString("AuthenticationType", AuthenticationType.ToString());
        if (!UseEncryptedCommunication)
            writer.WriteElementString("UseEncryptedCommunication",
                                          UseEncryptedCommunication.ToString(
                                              System.Globalization.CultureInfo.InvariantCulture));
        writer.WriteEndElement();
    }
}
