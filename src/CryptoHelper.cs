/*
 * Provides the encoding, key storage, encryption, hashing and resource helpers used around RSA and
 * symmetric keys, with TRACE defined so that the Trace calls in this file are compiled in. Binary
 * data is turned into text as Base64 inside XML elements, as grouped hex, or as grouped base32;
 * ToEncodedString and FromEncodedString pick between the last two. WriteRsaKey and ReadRsaKey
 * store an RSA key as Base64 child elements, and CreateRsaProvider builds the provider those
 * methods and the signing and wrapping methods take. A symmetric key and IV wrapped by
 * WrapSymmetricKey are put back into an algorithm by UnwrapSymmetricKey, which then serves
 * EncryptString, DecryptString and the Hashtable methods. The static flags LogFailures and
 * UseCspProvider are shared state read by DeleteFileSafely and CreateRsaProvider.
 */
#define TRACE

using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

internal static class CryptoHelper
{
    /// <summary>
    /// Defaults to true; while true, DeleteFileSafely traces a failed delete instead of rethrowing
    /// the exception.
    /// </summary>
    private static bool logFailures = true;

    /// <summary>
    /// Defaults to false; when set, CreateRsaProvider skips the plain constructor and goes straight
    /// to the machine-key-store CSP path.
    /// </summary>
    private static bool useCspProvider;

    public static bool LogFailures
    {
        get { return logFailures; }
        set { logFailures = value; }
    }

    public static bool UseCspProvider
    {
        get { return useCspProvider; }
        set { useCspProvider = value; }
    }

    /// <summary>
    /// Hashes the string with ComputeStringHash (null hashes to 0) and takes the remainder by a
    /// provided divisor. In C# a negative int gives a negative remainder, so Math.Abs folds it
    /// back: a hash of -7 with divisor 5 gives -2, returned as "2".
    /// </summary>
    public static string HashBucket(string value)
    {
        var hash = value == null ? 0 : ComputeStringHash(value);

        hash = Math.Abs(hash % ValueProvider.GetInt32(25));

        return hash.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Copies every character of value that does not appear in characters, so StripCharacters("a
    /// b", " ") gives "ab". A null value returns null; characters must not be null.
    /// </summary>
    public static string StripCharacters(string value, string characters)
    {
        if (value == null)
        {
            return null;
        }

        var builder = new StringBuilder();

        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];

            if (characters.IndexOf(character, 0) < 0)
            {
                builder.Append(character);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Removes the characters listed in the resource string before decoding;
    /// Convert.FromBase64String throws FormatException on any other invalid text.
    /// </summary>
    public static byte[] ReadBase64Element(XmlReader reader)
    {
        var text = reader.ReadElementString();

        return Convert.FromBase64String(StripCharacters(text, StringResources.GetString(23582)));
    }

    /// <summary>
    /// Same as ReadBase64Element, but ReadElementString(elementName) throws XmlException when the
    /// current element has another name.
    /// </summary>
    public static byte[] ReadNamedBase64Element(XmlReader reader, string elementName)
    {
        var text = reader.ReadElementString(elementName);

        return Convert.FromBase64String(StripCharacters(text, StringResources.GetString(23577)));
    }

    public static void WriteBase64Element(XmlWriter writer, string elementName, byte[] data)
    {
        writer.WriteElementString(elementName, Convert.ToBase64String(data));
    }

    /// <summary>
    /// Writes a wrapper element holding the modulus and exponent, plus the six CRT parts only when
    /// includePrivateParameters is true. ExportParameters(true) throws CryptographicException if
    /// the key has no exportable private part. ReadRsaKey matches children against names from its
    /// own resource ids, so both id sets must give the same names for a written key to read back.
    /// </summary>
    public static void WriteRsaKey(
        RSACryptoServiceProvider rsa,
        XmlWriter writer,
        string elementName,
        bool includePrivateParameters)
    {
        var parameters = rsa.ExportParameters(includePrivateParameters);

        writer.WriteStartElement(elementName);

        WriteBase64Element(writer, StringResources.GetString(23556), parameters.Modulus);
        WriteBase64Element(writer, StringResources.GetString(23564), parameters.Exponent);

        if (includePrivateParameters)
        {
            WriteBase64Element(writer, StringResources.GetString(23603), parameters.P);
            WriteBase64Element(writer, StringResources.GetString(23601), parameters.Q);
            WriteBase64Element(writer, StringResources.GetString(23612), parameters.DP);
            WriteBase64Element(writer, StringResources.GetString(23615), parameters.DQ);
            WriteBase64Element(writer, StringResources.GetString(23609), parameters.InverseQ);
            WriteBase64Element(writer, StringResources.GetString(23584), parameters.D);
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// Accepts child elements in any order and fills RSAParameters one field at a time, so fields
    /// that are absent stay null; a public-only key imports with just modulus and exponent. An
    /// unknown child name throws InvalidOperationException before anything is imported.
    /// </summary>
    public static void ReadRsaKey(RSACryptoServiceProvider rsa, XmlReader reader, string elementName)
    {
        var parameters = default(RSAParameters);

        reader.ReadStartElement(elementName);

        while (reader.IsStartElement())
        {
            var name = reader.Name;

            if (name == StringResources.GetString(23598))
            {
                parameters.Modulus = ReadBase64Element(reader);
            }
            else if (name == StringResources.GetString(23766))
            {
                parameters.Exponent = ReadBase64Element(reader);
            }
            else if (name == StringResources.GetString(23773))
            {
                parameters.InverseQ = ReadBase64Element(reader);
            }
            else if (name == StringResources.GetString(23748))
            {
                parameters.DP = ReadBase64Element(reader);
            }
            else if (name == StringResources.GetString(23745))
            {
                parameters.DQ = ReadBase64Element(reader);
            }
            else if (name != null && name.Length == 1 && name[0] == ValueProvider.GetInt32(13))
            {
                parameters.P = ReadBase64Element(reader);
            }
            else if (name != null && name.Length == 1 && name[0] == ValueProvider.GetInt32(28))
            {
                parameters.Q = ReadBase64Element(reader);
            }
            else if (name != null && name.Length == 1 && name[0] == ValueProvider.GetInt32(15))
            {
                parameters.D = ReadBase64Element(reader);
            }
            else
            {
                throw new InvalidOperationException(string.Format(StringResources.GetString(23758), reader.Name));
            }
        }

        // Consumes the closing tag so the reader is left after the key element for the caller.
        reader.ReadEndElement();

        rsa.ImportParameters(parameters);
    }

    /// <summary>
    /// Formats each byte with the resource format string and inserts the separator before every
    /// even index except zero, so four bytes come out as b0 b1, separator, b2 b3.
    /// </summary>
    public static string ToHexString(byte[] data)
    {
        var builder = new StringBuilder();

        for (var index = 0; index < data.Length; index++)
        {
            if (index > 0 && index % 2 == 0)
            {
                builder.Append(StringResources.GetString(23778));
            }

            builder.Append(data[index].ToString(StringResources.GetString(23776), CultureInfo.InvariantCulture));
        }

        return builder.ToString();
    }

    public static byte[] FromHexString(string value)
    {
        // Separators are stripped first, so output of ToHexString parses back; an odd digit count
        // or null input throws FormatException.
        var hex = StripCharacters(value, StringResources.GetString(23789));

        if (hex == null || hex.Length % 2 != 0)
        {
            throw new FormatException(StringResources.GetString(23703));
        }

        var result = new byte[PassThrough(hex.Length / 2)];

        // Each two-digit pair becomes one byte: "0A1B" gives { 0x0A, 0x1B }; a non-hex pair makes
        // byte.Parse throw FormatException.
        for (int index = 0, byteIndex = 0; index < hex.Length; index += 2, byteIndex++)
        {
            var pair = hex.Substring(index, 2);

            result[byteIndex] = byte.Parse(pair, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        return result;
    }

    /// <summary>
    /// Emits 5-bit groups taken from the low bits of each byte upward, the order FromBase32String
    /// rebuilds. bits is the end position of the next group within the current byte: below 8 the
    /// group lies inside the byte, at 8 it is the top five bits, and above 8 it spans into the next
    /// byte. For the single byte 0xFF: bits 5 gives (0xF8 &gt;&gt; 3) = 31, bits 10 gives 0xFF
    /// &gt;&gt; 5 = 7, so two characters are written.
    /// </summary>
    public static string ToBase32String(byte[] data)
    {
        var builder = new StringBuilder();
        var index = 0;
        var bits = 5;

        while (index < data.Length)
        {
            byte value;

            if (bits > 8)
            {
                value = (byte)(data[index++] >> (bits - 5));

                if (index != data.Length)
                {
                    // The byte cast drops the shifted-out high bits before the shift right,
                    // placing the next byte's low bits above those taken from the current byte.
                    value = (byte)(((byte)(data[index] << (16 - bits)) >> 3) | value);
                }

                bits -= 3;
            }
            else if (bits == 8)
            {
                value = (byte)(data[index++] >> 3);
                bits -= 3;
            }
            else
            {
                value = (byte)((byte)(data[index] << (8 - bits)) >> 3);
                bits += 5;
            }

            builder.Append(StringResources.GetString(23692)[value]);

            // A separator follows every fourth character, since the check fires when the length
            // reaches 4, 9, 14 and so on.
            var length = builder.Length + 1;

            if (length > 0 && length % 5 == 0)
            {
                builder.Append((char)ValueProvider.GetInt32(33));
            }
        }

        // Drops a trailing separator, left when the character count is a multiple of four.
        if (builder.Length > 0 && builder[builder.Length - 1] == ValueProvider.GetInt32(33))
        {
            builder.Remove(builder.Length - 1, 1);
        }

        return builder.ToString();
    }

    public static byte[] FromBase32String(string value)
    {
        // Separators are removed and letters upper-cased, so lower-case input decodes as well; the
        // alphabet must be the one ToBase32String used.
        value = StripCharacters(value, StringResources.GetString(23723));
        value = value.ToUpperInvariant();

        var alphabet = StringResources.GetString(23893);
        // Each character carries 5 bits, and any bits short of a whole byte are dropped: 5
        // characters give 3 bytes, a single character gives an empty array.
        var result = new byte[value.Length * 5 / 8];

        if (result.Length == 0)
        {
            return result;
        }

        // Reaching here with fewer than three characters means exactly two; the byte cast keeps
        // the low 8 of their 10 bits, so 31 | 7 << 5 = 255 rebuilds 0xFF.
        if (value.Length < 3)
        {
            result[0] = (byte)(alphabet.IndexOf(value[0]) | alphabet.IndexOf(value[1]) << 5);

            return result;
        }

        var buffer = alphabet.IndexOf(value[0]) | alphabet.IndexOf(value[1]) << 5;
        var bitsInBuffer = 10;
        var charIndex = 2;

        // buffer holds pending bits with the oldest at the bottom; each pass emits its low byte,
        // then adds 5-bit values until at least 8 bits are pending or the input runs out.
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = (byte)buffer;
            buffer >>= 8;
            bitsInBuffer -= 8;

            for (; bitsInBuffer < 8 && charIndex < value.Length; bitsInBuffer += 5)
            {
                buffer |= alphabet.IndexOf(value[charIndex++]) << bitsInBuffer;
            }
        }

        return result;
    }

    public static string ToEncodedString(byte[] data, ReportFrequency encoding)
    {
        // Only ReportFrequency.Base32 selects base32; every other value uses hex.
        if (encoding == ReportFrequency.Base32)
        {
            return ToBase32String(data);
        }

        return ToHexString(data);
    }

    public static byte[] FromEncodedString(string value, ReportFrequency encoding)
    {
        if (encoding == ReportFrequency.Base32)
        {
            return FromBase32String(value);
        }

        return FromHexString(value);
    }

    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider provider = null;

        // Any exception from the plain constructor is swallowed, leaving provider null so the CSP
        // fallback runs.
        if (!UseCspProvider)
        {
            try
            {
                provider = new RSACryptoServiceProvider(ValueProvider.GetInt32(34));
            }
            catch
            {
            }
        }

        if (provider == null)
        {
            // The CspParameters path works only with Windows cryptographic service providers, so
            // other platforms get InvalidOperationException here.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new InvalidOperationException(StringResources.GetString(23924));
            }

            var parameters = new CspParameters();
            parameters.Flags = CspProviderFlags.UseMachineKeyStore;

            provider = new RSACryptoServiceProvider(ValueProvider.GetInt32(34), parameters);
        }

        return provider;
    }

    /// <summary>
    /// Both methods hash with SHA-1 themselves and pass only the digest, so the verifier must hash
    /// exactly the signed bytes; signing needs the private key.
    /// </summary>
    public static byte[] SignWithSha1(RSACryptoServiceProvider rsa, byte[] data)
    {
        var sha1 = SHA1.Create();
        var hash = sha1.ComputeHash(data);

        return rsa.SignHash(hash, null);
    }

    public static bool VerifySha1Signature(RSACryptoServiceProvider rsa, byte[] data, byte[] signature)
    {
        var sha1 = SHA1.Create();
        var hash = sha1.ComputeHash(data);

        return rsa.VerifyHash(hash, null, signature);
    }

    /// <summary>
    /// Layout: 4-byte length from BitConverter (machine byte order), encrypted key, 4-byte length,
    /// encrypted IV, all as Base64. With PKCS#1 v1.5 padding each block is modulus-sized, so a
    /// 128-byte modulus yields 4 + 128 + 4 + 128 = 264 bytes before encoding.
    /// </summary>
    public static string WrapSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm)
    {
        var stream = new MemoryStream();

        var encryptedKey = rsa.Encrypt(algorithm.Key, false);
        var encryptedIv = rsa.Encrypt(algorithm.IV, false);

        var keyLength = encryptedKey.Length;
        stream.Write(BitConverter.GetBytes(keyLength), 0, 4);
        stream.Write(encryptedKey, 0, encryptedKey.Length);

        var ivLength = encryptedIv.Length;
        stream.Write(BitConverter.GetBytes(ivLength), 0, 4);
        stream.Write(encryptedIv, 0, encryptedIv.Length);

        stream.Flush();

        return Convert.ToBase64String(stream.ToArray());
    }

    /// <summary>
    /// Reads the lengths and blocks in WrapSymmetricKey's order and replaces the algorithm's Key
    /// and IV; Decrypt needs the RSA private key.
    /// </summary>
    public static void UnwrapSymmetricKey(RSACryptoServiceProvider rsa, SymmetricAlgorithm algorithm, string wrappedKey)
    {
        var data = Convert.FromBase64String(wrappedKey);
        var stream = new MemoryStream(data);
        var lengthBuffer = new byte[4];

        stream.Read(lengthBuffer, 0, 4);
        var keyLength = BitConverter.ToInt32(lengthBuffer, 0);
        var encryptedKey = new byte[keyLength];
        stream.Read(encryptedKey, 0, keyLength);

        stream.Read(lengthBuffer, 0, 4);
        var ivLength = BitConverter.ToInt32(lengthBuffer, 0);
        var encryptedIv = new byte[ivLength];
        stream.Read(encryptedIv, 0, encryptedIv.Length);

        algorithm.Key = rsa.Decrypt(encryptedKey, false);
        algorithm.IV = rsa.Decrypt(encryptedIv, false);
    }

    /// <summary>
    /// Writes one root element with a child per entry, named by the key's ToString and holding the
    /// value's ToString, then encrypts that XML with the algorithm's current Key and IV.
    /// </summary>
    public static byte[] EncryptHashtable(SymmetricAlgorithm algorithm, Hashtable values)
    {
        var stream = new MemoryStream();
        var cryptoStream = new CryptoStream(stream, algorithm.CreateEncryptor(), CryptoStreamMode.Write);
        var writer = new XmlTextWriter(cryptoStream, Encoding.UTF8);

        writer.WriteStartElement(StringResources.GetString(23832));

        foreach (DictionaryEntry entry in values)
        {
            writer.WriteElementString(entry.Key.ToString(), entry.Value.ToString());
        }

        writer.WriteEndElement();

        // Closing flushes the final padded cipher block into the memory stream, so ToArray has to
        // come after the closes or the output would be short.
        writer.Close();
        cryptoStream.Close();
        stream.Flush();

        return stream.ToArray();
    }

    /// <summary>
    /// Expects the root name that EncryptHashtable wrote, or ReadStartElement throws XmlException.
    /// Every value comes back as a string, and a repeated child name keeps the last value.
    /// </summary>
    public static Hashtable DecryptHashtable(SymmetricAlgorithm algorithm, byte[] data)
    {
        var values = new Hashtable();

        using (var stream = new MemoryStream(data))
        using (var cryptoStream = new CryptoStream(stream, algorithm.CreateDecryptor(), CryptoStreamMode.Read))
        using (var reader = new XmlTextReader(cryptoStream, XmlNodeType.Element, null))
        {
            reader.ReadStartElement(StringResources.GetString(23809));

            while (reader.IsStartElement())
            {
                values[reader.Name] = reader.ReadElementString();
            }

            reader.ReadEndElement();
        }

        return values;
    }

    /// <summary>
    /// One-shot transform with a fresh encryptor; DecryptString must use the same Key, IV, mode and
    /// padding, such as those set by UnwrapSymmetricKey.
    /// </summary>
    public static byte[] EncryptString(SymmetricAlgorithm algorithm, string value)
    {
        var data = Encoding.UTF8.GetBytes(value);

        return algorithm.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
    }

    public static string DecryptString(SymmetricAlgorithm algorithm, byte[] data)
    {
        var decrypted = algorithm.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);

        return Encoding.UTF8.GetString(decrypted);
    }

    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string LoadResourceValue(Assembly assembly, Type type)
    {
        string value = null;

        // Tries a second resource name when the first manifest resource is missing; without
        // either, null is returned.
        var assemblyName = assembly.GetName().Name;
        var resourceName = assemblyName + StringResources.GetString(23818);
        var stream = assembly.GetManifestResourceStream(resourceName);

        if (stream == null)
        {
            resourceName = assemblyName + StringResources.GetString(23868);
            stream = assembly.GetManifestResourceStream(resourceName);
        }

        if (stream != null)
        {
            IFormatter formatter = new BinaryFormatter();

            // Expects an object array whose second item is a Hashtable; the first string key that,
            // once trimmed, starts with the type's full name supplies the value, and a non-string
            // value yields null.
            if (formatter.Deserialize(stream) is object[] content && content[1] is Hashtable table)
            {
                foreach (DictionaryEntry entry in table)
                {
                    if (entry.Key is string key)
                    {
                        key = key.Trim();

                        if (key.IndexOf(type.FullName) == 0)
                        {
                            value = entry.Value as string;
                            break;
                        }
                    }
                }
            }

            stream.Close();
        }

        return value;
    }

    internal static void DeleteFileSafely(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            // throw keeps the original stack; with LogFailures on, the failure goes to trace and
            // the call returns normally.
            if (!LogFailures)
            {
                throw;
            }

            var message = string.Format(StringDefaults.DefaultSubject, exception.Message, path);

            WriteTraceLine(StringDefaults.DefaultBody, message);
        }
    }

    internal static void WriteTraceLine(string category, string message)
    {
        // Writes only when Environment.UserInteractive is false, for example in a service, and the
        // line is built as category, separator and message.
        if (!Environment.UserInteractive)
        {
            Trace.WriteLine(category + StringResources.GetString(23854) + message);
        }
    }

    internal static string GetAssemblyDirectory(LicenseContext context, Type type)
    {
        string directory = null;

        // Design-time hosts can resolve the assembly path through ITypeResolutionService; a null
        // path makes GetDirectoryName return null, which falls through to the checks below.
        if (context != null && type != null)
        {
            var resolver = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));

            if (resolver != null)
            {
                directory = resolver.GetPathOfAssembly(type.Assembly.GetName());
                directory = Path.GetDirectoryName(directory);
            }
        }

        if (directory == null)
        {
            // Without a type the application base directory is used, otherwise the directory of
            // the type's assembly file.
            if (type == null)
            {
                directory = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                directory = Path.GetDirectoryName(type.Assembly.Location);
            }
        }

        return directory;
    }

    internal static int PassThrough(int value)
    {
        return value;
    }

    internal static bool ByteArraysEqual(byte[] first, byte[] second)
    {
        // Same reference, including both null, is equal; after that, one null or a length mismatch
        // is unequal, and the loop stops at the first differing byte.
        if (first == second)
        {
            return true;
        }

        if (first == null || second == null)
        {
            return false;
        }

        if (first.Length != second.Length)
        {
            return false;
        }

        for (var index = 0; index < first.Length; index++)
        {
            if (first[index] != second[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Multiplies by 33 through (hash &lt;&lt; 5) + hash and XORs in each byte, starting from a
    /// provided seed, with int wraparound. A negative remainder wraps in the ushort cast, so -3
    /// becomes 65533.
    /// </summary>
    internal static ushort ComputeUShortHash(byte[] data)
    {
        var hash = ValueProvider.GetInt32(35);

        for (var index = 0; index < data.Length; index++)
        {
            hash = ((hash << 5) + hash) ^ data[index];
        }

        hash %= ValueProvider.GetInt32(10);

        return (ushort)hash;
    }

    /// <summary>
    /// Same multiply-by-33 and XOR scheme over UTF-16 chars, without a modulus; HashBucket reduces
    /// the result.
    /// </summary>
    private static int ComputeStringHash(string value)
    {
        var hash = ValueProvider.GetInt32(35);

        for (var index = 0; index < value.Length; index++)
        {
            hash = ((hash << 5) + hash) ^ value[index];
        }

        return hash;
    }
}
