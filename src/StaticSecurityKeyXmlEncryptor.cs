/*
 * Stores ASP.NET Core Data Protection key elements as AES-encrypted files named friendlyName.dat
 * in the Keys folder of the data directory. ElementCrypto holds one process-wide key and IV, which
 * SetKey and SetIv must supply before any element is stored or loaded. XmlElementRepository
 * encrypts each element in StoreElement and decrypts every file in GetAllElements, skipping files
 * that fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Logging;

internal static class ElementCrypto
{
    /// <summary>
    /// These delegates return the arrays last passed to SetKey and SetIv; until both are set,
    /// encrypting and decrypting throw.
    /// </summary>
    private static Func<byte[]>? GetKey;
    private static Func<byte[]>? GetIV;

    internal static void SetKey(byte[] key) => GetKey = () => key;
    internal static void SetIv(byte[] iv) => GetIV = () => iv;

    public static byte[] EncryptElement(XElement element)
    {
        if (GetKey is null || GetIV is null)
        {
            throw new InvalidOperationException($"KeyResolver not set");
        }

        using var aes = Aes.Create();
        // Aes.Create defaults to CBC with PKCS7 padding, and the key must be 16, 24 or 32 bytes
        // and the IV 16 bytes, or creating the transform throws.
        using var encryptor = aes.CreateEncryptor(GetKey(), GetIV());
        using var memoryStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);

        element.Save(cryptoStream);
        // Writes the padded final block; without it the ciphertext would lack its last block.
        cryptoStream.FlushFinalBlock();

        memoryStream.Position = 0;

        return memoryStream.ToArray();
    }

    public static XElement DecryptElement(byte[] bytes)
    {
        if (GetKey is null || GetIV is null)
            throw new InvalidOperationException($"KeyResolver not set");

        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(GetKey(), GetIV());
        using var memoryStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write);

        cryptoStream.Write(bytes);
        // With a wrong key or IV this usually throws on invalid padding; otherwise the garbled
        // output fails in XElement.Load.
        cryptoStream.FlushFinalBlock();

        // Rewinds the stream so XElement.Load reads the plaintext from its start.
        memoryStream.Position = 0;

        return XElement.Load(memoryStream);
    }
}

internal class XmlElementRepository(IGlobalAppSettingsSnapshot applicationSettings, ILoggerFactory loggerFactory)
    : IXmlRepository
{
    private readonly ILogger _logger = loggerFactory.CreateLogger<ManicTimeAuthenticationModule>();

    public IReadOnlyCollection<XElement> GetAllElements()
    {
        DirectoryInfo dir = _getKeyDir();

        // A missing Keys folder yields an empty list. Only top-level .dat files are read, and
        // files that fail to load come back null and are filtered out.
        return
            !dir.Exists
                ? []
                : dir.EnumerateFiles("*.dat", SearchOption.TopDirectoryOnly)
                    .Select(_elementFromFile)
                    .Where(x => x is not null)!
                    .Cast<XElement>()
                    .ToArray();
    }

    public void StoreElement(XElement element, string friendlyName)
    {
        if (element is null)
            throw new ArgumentNullException(nameof(element));

        // Allowing only letters, digits, '-' and '.' keeps path separators out of the name, so the
        // file is written inside the Keys folder.
        if (string.IsNullOrEmpty(friendlyName) || !friendlyName.All(x => char.IsLetter(x) || char.IsDigit(x) || x == '-' || x == '.'))
            throw new InvalidOperationException($"Invalid file name: [{friendlyName}]");

        DirectoryInfo dir = _getKeyDir();
        if (!dir.Exists)
            dir.Create();

        string path = Path.Combine(dir.FullName, friendlyName + ".dat");

        // An existing file with the same name is overwritten.
        File.WriteAllBytes(path, ElementCrypto.EncryptElement(element));
        _logger.LogInformation("Save key [{FriendlyName}] to file [{Path}]", friendlyName, path);
    }

    private XElement? _elementFromFile(FileSystemInfo oldKeyFile)
    {
        try
        {
            return ElementCrypto.DecryptElement(File.ReadAllBytes(oldKeyFile.FullName));
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to load file {File}", oldKeyFile.FullName);
            // A file that cannot be decrypted, for example after the key or IV changed, is deleted,
            // so that key is lost for good; one that cannot be read now is kept for the next load.
            if (e is not IOException and not UnauthorizedAccessException)
                File.Delete(oldKeyFile.FullName);
            return null;
        }
    }

    private DirectoryInfo _getKeyDir() =>
        new DirectoryInfo(
            Path.Combine(
                applicationSettings.DataDir(),
                "Keys"));
}
