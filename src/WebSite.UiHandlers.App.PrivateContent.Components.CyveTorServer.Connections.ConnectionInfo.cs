using System;
using System.Security.Cryptography;
using System.Xml;

internal class ExportSettings
{
    private string name;
    private string title;
    private int level;
    private bool isEnabled;
    private EntryKind kind;
    private bool isVisible;
    /// <summary>
    /// Replaced with a fresh instance whenever Title changes, so a key is never carried over to a
    /// different user name.
    /// </summary>
    private RSACryptoServiceProvider signingProvider;
    private byte[] secret;
    private byte[] token;

    public ExportSettings()
    {
        level = 0;
        isVisible = true;
        signingProvider = CryptoHelper.wqb();
    }

    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    public string Title
    {
        get { return title; }
        set
        {
            // Assigning the same value is a no-op, so the provider and the cached Secret and Token
            // survive it.
            if (value != title)
            {
                title = value;
                signingProvider = CryptoHelper.wqb();
                // Clearing both caches makes the next read of Secret or Token rebuild them through
                // RecordLoader.won.
                secret = null;
                token = null;
            }
        }
    }

    public int Level
    {
        get { return level; }
        set
        {
            // Accepts 0 through 65535, the range of a TCP port; anything outside throws before any
            // state changes.
            if (value < 0 || value > 65535)
                throw new ArgumentOutOfRangeException("value", "Port number is incorrect.");
            if (value != level)
            {
                level = value;
                secret = null;
                token = null;
            }
        }
    }

    public EntryKind Kind
    {
        get { return kind; }
        set { kind = value; }
    }

    public bool IsVisible
    {
        get { return isVisible; }
        set { isVisible = value; }
    }

    public bool IsEnabled
    {
        get { return isEnabled; }
        set { isEnabled = value; }
    }

    public int Phase
    {
        get
        {
            return isVisible ? StateMixer.ymi(10) : StateMixer.ymi(9);
        }
    }

    internal RSACryptoServiceProvider SigningProvider
    {
        get { return signingProvider; }
    }

    internal byte[] Secret
    {
        // Lazily filled: a null value triggers RecordLoader.won, which is expected to set this
        // field.
        get
        {
            if (secret == null)
                RecordLoader.won(this);
            return secret;
        }
        set { secret = value; }
    }

    internal byte[] Token
    {
        get
        {
            if (token == null)
                RecordLoader.won(this);
            return token;
        }
        set { token = value; }
    }

    public virtual void FromXml(string xml)
    {
        XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
        // DTDs are refused, so the input cannot declare entities for the reader to expand.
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
        System.IO.StringWriter h8C = new System.IO.StringWriter();
        try
        {
            XmlTextWriter nDN = new XmlTextWriter(h8C);
            WriteFields(nDN, includePrivateKey);
            nDN.Close();
            return h8C.ToString();
        }
        finally
        {
            h8C.Close();
        }
    }

    public virtual void ReadFields(XmlReader reader)
    {
        // Expects exactly one wrapping element; its name is not checked, so any root works if its
        // children are known.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string text = reader.Name;
            switch (text)
            {
                case "ServerAddress":
                    name = reader.ReadElementString();
                    continue;
                case "UserName":
                    title = reader.ReadElementString();
                    continue;
                case "PrivateKey":
                    CryptoHelper.wpu(signingProvider, reader, "PrivateKey");
                    continue;
                case "Modulus":
                    secret = CryptoHelper.wpr(reader, "Modulus");
                    continue;
                case "Exponent":
                    token = CryptoHelper.wpr(reader, "Exponent");
                    continue;
                case "ServerPort":
                    // Parsed with the invariant culture to match how WriteFields emits it. The
                    // value goes straight to the field, skipping the 0..65535 check and the cache
                    // reset in Level.
                    level = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
                    continue;
                case "EnforceValidation":
                    isEnabled = bool.Parse(reader.ReadElementString());
                    continue;
                case "AuthenticationType":
                    kind = (EntryKind)Enum.Parse(typeof(EntryKind), reader.ReadElementString());
                    continue;
                case "UseEncryptedCommunication":
                    isVisible = bool.Parse(reader.ReadElementString());
                    continue;
            }
            // Reached only when no case matched, since every case ends in continue; any unknown
            // child element aborts the whole read.
            throw new InvalidOperationException(System.String.Format("The parameter '{0}' rejected.", reader.Name));
        }
        reader.ReadEndElement();
    }

    public virtual void WriteFields(XmlWriter data, bool includePrivateKey)
    {
        data.WriteStartElement("ConnectionInfo");
        data.WriteElementString("ServerAddress", Name);
        // The user name is written only together with the private key, so a public export carries
        // neither.
        if (includePrivateKey)
            data.WriteElementString("UserName", Title);
        CryptoHelper.wpt(SigningProvider, data, "PublicKey", includePrivateKey);
        data.WriteElementString("ServerPort",
                                      Level.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Reads through the properties, so a cleared cache is rebuilt before encoding.
        data.WriteElementString("Modulus", System.Convert.ToBase64String(Secret));
        data.WriteElementString("Exponent", System.Convert.ToBase64String(Token));
        // Optional elements are written only when they differ from the defaults the constructor
        // sets or leaves, so a reader that omits them gets the same values back.
        if (IsEnabled)
            data.WriteElementString("EnforceValidation",
                                          IsEnabled.ToString(
                                              System.Globalization.CultureInfo.InvariantCulture));
        if (Kind != default(EntryKind))
            data.WriteElementString("AuthenticationType", Kind.ToString());
        if (!IsVisible)
            data.WriteElementString("UseEncryptedCommunication",
                                          IsVisible.ToString(
                                              System.Globalization.CultureInfo.InvariantCulture));
        data.WriteEndElement();
    }
}
