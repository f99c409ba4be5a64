/*
 * Loads license settings and validates, stores and deletes license keys, building on
 * System.ComponentModel.LicenseProvider. The current XmlSettings and the DES key and IV are
 * static, so every instance shares them, and ResetLicenseState swaps the settings for all of them.
 * For this reason ReplaceLicense and ResetAndLoadLicense reset the settings before validating.
 * Keys are kept as one-line text files in a directory resolved from the LicenseManager context.
 * Activation validates a key before writing it. Lookups by type try the context's saved key first
 * and then fall back to the file.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;

internal partial class SettingsLoader : LicenseProvider {
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private const string Base32Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// Static DES key and IV shared by EncryptToString and DecryptToBytes; DecodeLicenseData uses
    /// the key but builds its own IV.
    /// </summary>
    private static byte[] desKey;
    private static byte[] desIv;
    /// <summary>
    /// Static settings seen by every instance; replaced through ResetLicenseState or the
    /// CurrentLicense setter, and read by LogLicenseError for its label.
    /// </summary>
    private static XmlSettings currentSettings;

    public SettingsLoader(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) {
        _logger = loggerFactory.CreateLogger(StringResources.GetString(21077));
    }

    public static void ResetLicenseState(string settingsXml) {
        // The new settings are assigned only after LoadFromXml returns, so a load that throws
        // leaves the previous settings in place.
        XmlSettings settings = new XmlSettings();
        settings.LoadFromXml(settingsXml);
        currentSettings = settings;
    }

    public static XmlSettings CurrentLicense {
        get => currentSettings;
        set => currentSettings = value;
    }

    /// <summary>
    /// Compiles license for component with using license settings and component name.
    /// </summary>
    public virtual string CompileLicense(XmlSettings defaultLicenseProvider, string componentFullName, int version) {
        if (defaultLicenseProvider == null) throw new ArgumentNullException(StringResources.GetString(21094));
        if (defaultLicenseProvider.Description == null) throw new InvalidOperationException(StringResources.GetString(21035));
        // A null component name is treated as empty, so UTF-8 encoding yields an empty array
        // instead of throwing.
        if (componentFullName == null) componentFullName = "";

        // The key is derived from the settings' Description and Level, and Compile combines it
        // with the UTF-8 name bytes and the version.
        byte[] key = TripleDesKeyNormalize(defaultLicenseProvider.Description, defaultLicenseProvider.Level);
        byte[] sFullNameBytes = System.Text.Encoding.UTF8.GetBytes(componentFullName);

        return Compile(defaultLicenseProvider, key, sFullNameBytes, version);
    }

    public virtual string? GetLicenseKey(string filename) {
        string? result = null;
        // Delegates to the four-argument GetLicense overload and returns only the string written
        // into result, discarding the descriptor.
        GetLicense(filename, (LicenseUsageMode)ValueProvider.GetInt32(2), ValueProvider.GetInt32(2) != 0, ref result);
        return result;
    }

    public virtual void SaveLicense(Type type, LicenseDescriptor defaultLicenseProvider) {
        if (defaultLicenseProvider == null)
            throw new ArgumentNullException(StringResources.GetString(21244));
        // Builds the path from the type's full name, so GetLicense(context, type, ...) reads the
        // same file and DeleteLicense removes it.
        string fileName = GetDefaultLicenseFileName(LicenseManager.CurrentContext, type);
        WriteLicenseFile(fileName, defaultLicenseProvider.LicenseKey);
    }

    public virtual LicenseDescriptor? ActivateLicense(Type type, string licenseKey) {
        // Only a key that validates is saved; an invalid key returns null and leaves the file
        // untouched.
        LicenseDescriptor? defaultLicenseProvider = ValidateLicenseKey(licenseKey);
        if (defaultLicenseProvider != null)
            SaveLicense(type, defaultLicenseProvider);
        return defaultLicenseProvider;
    }

    public virtual void SaveLicenseFile(string className, LicenseDescriptor defaultLicenseProvider) {
        if (defaultLicenseProvider == null)
            throw new ArgumentNullException(StringResources.GetString(21220));
        // The class name is joined to the directory resolved without a type; GetLicense(string)
        // and DeleteLicenseFile use the same path.
        string directory = ResolveLicenseKeyPath(LicenseManager.CurrentContext, null);
        string fileName = Path.Combine(directory, className);
        WriteLicenseFile(fileName, defaultLicenseProvider.LicenseKey);
    }

    public virtual LicenseDescriptor? ActivateLicenseFile(string className, string licenseKey) {
        LicenseDescriptor? defaultLicenseProvider = ValidateLicenseKey(licenseKey);
        if (defaultLicenseProvider != null)
            SaveLicenseFile(className, defaultLicenseProvider);
        return defaultLicenseProvider;
    }

    public virtual void DeleteLicense(Type type) {
        string fileName = GetDefaultLicenseFileName(LicenseManager.CurrentContext, type);
        CryptoHelper.DeleteFileSafely(fileName);
    }

    public virtual void DeleteLicenseFile(string className) {
        string directory = ResolveLicenseKeyPath(LicenseManager.CurrentContext, null);
        string fileName = Path.Combine(directory, className);
        CryptoHelper.DeleteFileSafely(fileName);
    }

    public LicenseDescriptor ValidateLicenseKey(string licenseKey) {
        string? result = null;
        // Validation follows the usage mode of the current LicenseManager context.
        return GetLicense(licenseKey, LicenseManager.CurrentContext.UsageMode, ValueProvider.GetInt32(0) != 0, ref result);
    }

    public LicenseDescriptor ReplaceLicense(string settingsXml, string licenseKey) {
        // The reset must come first so that validation runs against the new settings, and it
        // changes them for every instance.
        ResetLicenseState(settingsXml);
        return ValidateLicenseKey(licenseKey);
    }

    public virtual LicenseDescriptor GetLicense(string className) {
        string directory = ResolveLicenseKeyPath(LicenseManager.CurrentContext, null);
        string fileName = Path.Combine(directory, className);
        // ReadLicenseFile returns null for a missing file, or for a failed read when failures are
        // logged, and that null key is still passed on to validation.
        string licenseKey = ReadLicenseFile(fileName);
        return ValidateLicenseKey(licenseKey);
    }

    public LicenseDescriptor ResetAndLoadLicense(string settingsXml, string className) {
        ResetLicenseState(settingsXml);
        return GetLicense(className);
    }

    public override License? GetLicense(LicenseContext context, Type type, object? instance, bool allowExceptions) {
        LicenseDescriptor? result = null;

        // In runtime mode the context's saved key is tried first, and any exception is swallowed
        // so the file fallback still runs.
        if (context.UsageMode == LicenseUsageMode.Runtime) {
            try {
                string? savedLicenseKey = context.GetSavedLicenseKey(type, (Assembly?)null);
                result = GetLicense(savedLicenseKey, context, type);
            } catch {
                // cannot get the license from cache
            }
        }
        // Reached when the mode is not runtime or when the saved key produced no license.
        if (result == null) {
            string licenseKey = ReadLicenseFile(GetDefaultLicenseFileName(context, type));
            result = GetLicense(licenseKey, context, type);
        }
        // A missing license throws only when allowExceptions is set; otherwise null is returned.
        if (result == null && allowExceptions)
            throw new LicenseException(type, instance, StringResources.GetString(21228));
        return result;
    }

    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual LicenseDescriptor? GetLicense(LicenseContext context, Assembly? resourceAssembly, Type? type) {
        if (resourceAssembly == null)
            return null;

        // The key is loaded from a resource of the given assembly and validated like a file key.
        string licenseKey = CryptoHelper.LoadResourceValue(resourceAssembly, type);
        return GetLicense(licenseKey, context, type);
    }

    #region Compilation helpers

    /// <summary>
    /// Encrypts bytes with DES and encodes the result.
    /// </summary>
    protected internal virtual string EncryptToString(byte[] keyBytes, ReportFrequency frequency) {
        System.Security.Cryptography.DES des = System.Security.Cryptography.DES.Create();
        des.Key = desKey;
        des.IV = desIv;
        // Encrypts the whole array with the static key and IV, using the default DES mode and
        // padding, then encodes it with the given frequency.
        byte[] enCrypted = des.CreateEncryptor().TransformFinalBlock(keyBytes, ValueProvider.GetInt32(0), keyBytes.Length);
        return CryptoHelper.ToEncodedString(enCrypted, frequency);
    }

    /// <summary>
    /// Decodes the string and decrypts it with DES.
    /// </summary>
    protected internal virtual byte[] DecryptToBytes(string str, ReportFrequency frequency) {

        // Mirrors EncryptToString in reverse order, decoding first and then decrypting, with the
        // same static key and IV so the two round-trip.
        byte[] key = CryptoHelper.FromEncodedString(str, frequency);

        System.Security.Cryptography.DES des = System.Security.Cryptography.DES.Create();
        des.IV = desIv;
        des.Key = desKey;
        return des.CreateDecryptor().TransformFinalBlock(key, ValueProvider.GetInt32(0), key.Length);
    }

    private static byte[] PadKey(byte[] key) {
        // A key of exactly GetInt32(7) bytes is copied into a zero-filled array of the larger
        // length. Any other length returns the same array unchanged, not a copy.
        if (key.Length == ValueProvider.GetInt32(7)) {
            byte[] padded = new byte[CryptoHelper.PassThrough(ValueProvider.GetInt32(16))];
            Array.Copy(key, ValueProvider.GetInt32(0), padded, ValueProvider.GetInt32(0), key.Length);
            return padded;
        }
        return key;
    }

    /// <summary>
    /// Signs the license key and its encrypted checksum.
    /// </summary>
    internal static void DecodeLicenseData(XmlSettings defaultLicenseProvider) {
        byte[] keyNormal = PadKey(TripleDesKeyNormalize(defaultLicenseProvider.Description, defaultLicenseProvider.Level));

        System.Security.Cryptography.DES des = System.Security.Cryptography.DES.Create();
        byte[] iv = new byte[CryptoHelper.PassThrough(ValueProvider.GetInt32(16))];
        // The IV is the first GetInt32(7) bytes of the padded key, with the remaining bytes left
        // zero.
        Array.Copy(keyNormal, ValueProvider.GetInt32(0), iv, ValueProvider.GetInt32(0), ValueProvider.GetInt32(7));
        des.Key = desKey;
        des.IV = iv;
        // Encrypts the padded key itself with the static DES key.
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(keyNormal, ValueProvider.GetInt32(0), keyNormal.Length);

        byte[] checksum = new byte[CryptoHelper.PassThrough(defaultLicenseProvider.Level)];
        // The first Level bytes of the ciphertext form the checksum; Array.Copy throws when Level
        // exceeds the ciphertext length.
        Array.Copy(encrypted, ValueProvider.GetInt32(0), checksum, ValueProvider.GetInt32(0), defaultLicenseProvider.Level);
        checksum = PadKey(checksum);

        // The padded key and the checksum are each signed with SHA-1 through the settings'
        // CryptoProvider, and the results are stored on the settings object.
        defaultLicenseProvider.Payload = CryptoHelper.SignWithSha1(defaultLicenseProvider.CryptoProvider, keyNormal);
        defaultLicenseProvider.Checksum = CryptoHelper.SignWithSha1(defaultLicenseProvider.CryptoProvider, checksum);
    }

    #endregion

    protected virtual string ReadLicenseFile(string fileName) {
        string result = null;
        try {
            // A missing file is not an error: result stays null.
            if (File.Exists(fileName)) {
                Stream stream = new FileStream(fileName, (FileMode)ValueProvider.GetInt32(20), (FileAccess)ValueProvider.GetInt32(2), (FileShare)ValueProvider.GetInt32(2));
                StreamReader reader = new StreamReader(stream);
                // Only the first line is read; an empty file yields null.
                result = reader.ReadLine();
                reader.Close();
            }
        } catch (Exception ex) {
            // When LogFailures is off the exception propagates; otherwise it is logged and null is
            // returned.
            if (!CryptoHelper.LogFailures)
                throw;
            string message = string.Format(StringDefaults.DefaultValue, ex.Message, fileName);
            LogLicenseError(StringDefaults.DefaultName, message);
        }
        return result;
    }

    protected virtual void WriteLicenseFile(string fileName, string licenseKey) {
        try {
            string directory = Path.GetDirectoryName(fileName);
            // The directory is created first so that opening the stream does not fail on a missing
            // folder.
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            Stream stream = new FileStream(fileName, (FileMode)ValueProvider.GetInt32(18), (FileAccess)ValueProvider.GetInt32(18), (FileShare)ValueProvider.GetInt32(0));
            StreamWriter writer = new StreamWriter(stream);
            // The key is written as a single line, which is what ReadLicenseFile reads back.
            writer.WriteLine(licenseKey);
            writer.Close();
        } catch (Exception ex) {
            // Uses the same failure policy as ReadLicenseFile: the exception is either rethrown or
            // logged and ignored.
            if (!CryptoHelper.LogFailures)
                throw;
            string message = string.Format(StringDefaults.DefaultLabel, ex.Message, fileName);
            LogLicenseError(StringDefaults.DefaultNote, message);
        }
    }

    protected virtual string ResolveLicenseKeyPath(LicenseContext context, Type type) {
        return CryptoHelper.GetAssemblyDirectory(context, type);
    }

    protected virtual string GetDefaultLicenseFileName(LicenseContext context, Type type) {
        string directory = ResolveLicenseKeyPath(context, type);
        // The format takes the directory and the type's full name; a null type throws
        // NullReferenceException here.
        return string.Format(StringResources.GetString(21381), directory, type.FullName);
    }

    protected virtual void LogLicenseError(string format, string message) {
        // Falls back to a default label when no settings have been loaded yet, so errors can be
        // logged before ResetLicenseState runs.
        string label = currentSettings != null ? currentSettings.Label : StringDefaults.DefaultFooter;
        CryptoHelper.WriteTraceLine(string.Format(format, label), message);
    }
}
