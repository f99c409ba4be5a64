using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// Represents a settings entry that can be stored as XML.
/// </summary>
internal class XmlSettings
{
    private string m_Label;
    private string m_Description;
    private int m_Level;
    private bool m_IsEnabled;
    private ReportFrequency m_Mode;
    private bool m_IsDefault;
    private RSACryptoServiceProvider m_CryptoProvider;
    private byte[] m_Payload;
    private byte[] m_Checksum;

    public XmlSettings()
    {
        m_Level = ValueProvider.GetInt32(7);
        m_IsDefault = ValueProvider.GetInt32(2) != 0;
        m_CryptoProvider = CryptoHelper.CreateRsaProvider();
    }

    /// <summary>
    /// Gets or sets the label.
    /// </summary>
    public string Label
    {
        get { return m_Label; }
        set { m_Label = value; }
    }

    /// <summary>
    /// Gets or sets the description. A new description replaces the key and clears payload and checksum.
    /// </summary>
    public string Description
    {
        get
        {
            return m_Description;
        }
        set
        {
            if (value != m_Description)
            {
                m_Description = value;
                // Changing the description also replaces the key, so a payload signed with the old
                // key cannot stay attached to the new description.
                m_CryptoProvider = CryptoHelper.CreateRsaProvider();
                m_Payload = null;
                m_Checksum = null;
            }
        }
    }

    /// <summary>
    /// Gets or sets the level. A new level clears payload and checksum.
    /// </summary>
    public int Level
    {
        get
        {
            return m_Level;
        }
        set
        {
            // The range check runs before the equality check, so an out-of-range value throws even
            // if it matches the stored level.
            if (value < ValueProvider.GetInt32(7) || value > ValueProvider.GetInt32(8))
            {
                throw new ArgumentOutOfRangeException(StringResources.GetString(21572), StringResources.GetString(21576));
            }

            // Assigning the same level again keeps the existing payload and checksum; only a real
            // change clears them.
            if (value != m_Level)
            {
                m_Payload = null;
                m_Checksum = null;
                m_Level = value;
            }
        }
    }

    public ReportFrequency Mode
    {
        get { return m_Mode; }
        set { m_Mode = value; }
    }

    public bool IsEnabled
    {
        get { return m_IsEnabled; }
        set { m_IsEnabled = value; }
    }

    public bool IsDefault
    {
        get { return m_IsDefault; }
        set { m_IsDefault = value; }
    }

    public int StatusCode
    {
        get
        {
            if (!m_IsDefault)
            {
                return ValueProvider.GetInt32(9);
            }

            return ValueProvider.GetInt32(10);
        }
    }

    internal RSACryptoServiceProvider CryptoProvider
    {
        get { return m_CryptoProvider; }
    }

    internal byte[] Payload
    {
        get
        {
            // A null payload marks the value as stale; edits to Description or Level reset it to
            // null so the next read calls SettingsLoader.DecodeLicenseData to rebuild it from the current state.
            if (m_Payload == null)
            {
                SettingsLoader.DecodeLicenseData(this);
            }

            return m_Payload;
        }
        set
        {
            m_Payload = value;
        }
    }

    internal byte[] Checksum
    {
        get
        {
            if (m_Checksum == null)
            {
                SettingsLoader.DecodeLicenseData(this);
            }

            return m_Checksum;
        }
        set
        {
            m_Checksum = value;
        }
    }

    /// <summary>
    /// Loads the object from an XML fragment.
    /// </summary>
    public virtual void LoadFromXml(string xml)
    {
        // The string is parsed as an element fragment, so it must hold exactly the single root
        // element that ReadXmlContent expects.
        XmlTextReader reader = new XmlTextReader(xml, XmlNodeType.Element, null);
        // DTD processing is prohibited, so the fragment cannot declare entities or a document
        // type.
        reader.DtdProcessing = DtdProcessing.Prohibit;
        ReadXmlContent(reader);
        reader.Close();
    }

    /// <summary>
    /// Generates an XML representation of the current object.
    /// </summary>
    public virtual string SerializeToXml(bool includePrivateData)
    {
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter writer = new XmlTextWriter(stringWriter);
        WriteXmlContent(writer, includePrivateData);
        writer.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    /// <summary>
    /// Generates an object from its XML representation.
    /// </summary>
    public virtual void ReadXmlContent(XmlReader xml)
    {
        xml.ReadStartElement();
        // Child elements may come in any order; an unknown element name throws, so new fields need
        // a matching branch here before older readers can load them.
        while (xml.IsStartElement())
        {
            string name = xml.Name;
            if (name == StringResources.GetString(21535))
            {
                m_Label = xml.ReadElementString();
            }
            else if (name == StringResources.GetString(21563))
            {
                m_Description = xml.ReadElementString();
            }
            else if (name == StringResources.GetString(21507))
            {
                CryptoHelper.ReadRsaKey(m_CryptoProvider, xml, StringResources.GetString(21507));
            }
            else if (name == StringResources.GetString(21547))
            {
                m_Payload = CryptoHelper.ReadNamedBase64Element(xml, StringResources.GetString(21547));
            }
            else if (name == StringResources.GetString(21723))
            {
                m_Checksum = CryptoHelper.ReadNamedBase64Element(xml, StringResources.GetString(21723));
            }
            else if (name == StringResources.GetString(21559))
            {
                // Values loaded here go straight to the fields, skipping the Level range check and
                // leaving any loaded payload and checksum in place.
                m_Level = int.Parse(xml.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (name == StringResources.GetString(21706))
            {
                m_IsEnabled = bool.Parse(xml.ReadElementString());
            }
            else if (name == StringResources.GetString(21734))
            {
                m_Mode = (ReportFrequency)Enum.Parse(typeof(ReportFrequency), xml.ReadElementString());
            }
            else if (name == StringResources.GetString(21737))
            {
                m_IsDefault = bool.Parse(xml.ReadElementString());
            }
            else
            {
                throw new InvalidOperationException(string.Format(StringResources.GetString(21659), xml.Name));
            }
        }

        xml.ReadEndElement();
    }

    /// <summary>
    /// Writes the XML representation of the current object.
    /// </summary>
    public virtual void WriteXmlContent(XmlWriter writer, bool includePrivateData)
    {
        writer.WriteStartElement(StringResources.GetString(21838));
        writer.WriteElementString(StringResources.GetString(21859), Label);
        // Without private data the description is left out, and the crypto helper is told to do
        // the same for the key.
        if (includePrivateData)
        {
            writer.WriteElementString(StringResources.GetString(21783), Description);
        }

        CryptoHelper.WriteRsaKey(CryptoProvider, writer, StringResources.GetString(21767), includePrivateData);
        // Reading Payload or Checksum while unset first calls SettingsLoader.DecodeLicenseData(this), so
        // serializing can recompute them as a side effect before writing.
        writer.WriteElementString(StringResources.GetString(21771), Convert.ToBase64String(Payload));
        writer.WriteElementString(StringResources.GetString(21819), Convert.ToBase64String(Checksum));
        writer.WriteElementString(StringResources.GetString(21802), Level.ToString(CultureInfo.InvariantCulture));
        // IsEnabled, Mode and IsDefault are written only when they differ from what ReadXmlContent
        // leaves in place when the element is missing, which keeps the output short.
        if (IsEnabled)
        {
            writer.WriteElementString(StringResources.GetString(21982), IsEnabled.ToString(CultureInfo.InvariantCulture));
        }

        if (Mode != default(ReportFrequency))
        {
            writer.WriteElementString(StringResources.GetString(22004), Mode.ToString());
        }

        // IsDefault is written only when false; when the element is absent after a load, the value
        // set by the constructor remains.
        if (!IsDefault)
        {
            writer.WriteElementString(StringResources.GetString(21999), IsDefault.ToString(CultureInfo.InvariantCulture));
        }

        writer.WriteEndElement();
    }
}
