using System.ComponentModel;
using System.Text;

internal partial class SettingsLoader
{
    // The DES key and IV are kept as text in the hidden string table.
    private const int DesKeyStringId = 21001;
    private const int DesIvStringId = 21002;

    static SettingsLoader() {
        desKey = Encoding.Latin1.GetBytes(StringResources.GetString(DesKeyStringId));
        desIv = Encoding.Latin1.GetBytes(StringResources.GetString(DesIvStringId));
    }

    /// <summary>
    /// Folds the description text into a key of <paramref name="level"/> bytes.
    /// </summary>
    internal static byte[] TripleDesKeyNormalize(string description, int level) {
        byte[] text = Encoding.UTF8.GetBytes(description ?? string.Empty);
        byte[] key = new byte[CryptoHelper.PassThrough(level)];
        for (int index = 0; index < text.Length; index++)
            key[index % level] ^= text[index];
        return key;
    }

    /// <summary>
    /// Licence data is the component name, the version and a checksum over the settings' key and
    /// both, encrypted and encoded as the settings' mode says.
    /// </summary>
    protected virtual string Compile(XmlSettings defaultLicenseProvider, byte[] key, byte[] componentName, int version) {
        byte[] data = new byte[componentName.Length + 4];
        componentName.CopyTo(data, 0);
        BitConverter.GetBytes((ushort)version).CopyTo(data, componentName.Length);
        BitConverter.GetBytes(Checksum(key, data)).CopyTo(data, data.Length - 2);
        return EncryptToString(data, defaultLicenseProvider.Mode);
    }

    /// <summary>
    /// Checks a licence key against the current settings. <paramref name="checkedKey"/> receives the
    /// key text that was checked; without <paramref name="allowExceptions"/> a failure gives null.
    /// </summary>
    protected virtual LicenseDescriptor? GetLicense(string? licenseKey, LicenseUsageMode usageMode, bool allowExceptions, ref string? checkedKey) {
        checkedKey = licenseKey?.Trim();
        if (string.IsNullOrEmpty(checkedKey) || currentSettings == null)
            return null;

        try {
            byte[] data = DecryptToBytes(checkedKey, currentSettings.Mode);
            byte[] key = TripleDesKeyNormalize(currentSettings.Description, currentSettings.Level);
            if (data.Length < 4 || Checksum(key, data) != BitConverter.ToUInt16(data, data.Length - 2))
                return null;

            string name = Encoding.UTF8.GetString(data, 0, data.Length - 4);
            return new LicenseDescriptor(checkedKey, BitConverter.ToUInt16(data, data.Length - 4), name);
        } catch (Exception ex) when (!allowExceptions) {
            LogLicenseError(StringDefaults.DefaultName, ex.Message);
            return null;
        }
    }

    protected virtual LicenseDescriptor? GetLicense(string? licenseKey, LicenseContext context, Type? type) {
        string? checkedKey = null;
        return GetLicense(licenseKey, context.UsageMode, false, ref checkedKey);
    }

    private static ushort Checksum(byte[] key, byte[] data) {
        byte[] signed = new byte[key.Length + data.Length - 2];
        key.CopyTo(signed, 0);
        Array.Copy(data, 0, signed, key.Length, data.Length - 2);
        return CryptoHelper.ComputeUShortHash(signed);
    }
}
