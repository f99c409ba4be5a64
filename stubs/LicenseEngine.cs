// STAND-IN: the hidden part of the licence engine (key layout, key derivation, licence data).
// The real part is not in this source and is not to be rebuilt, so this stand-in makes and accepts no
// key: every key is refused, and no licence data is made and no key is derived here.
using System.ComponentModel;

internal partial class SettingsLoader
{
    internal static byte[] TripleDesKeyNormalize(string description, int level) =>
        throw new NotSupportedException("No key is derived by this stand-in.");

    protected virtual string Compile(XmlSettings defaultLicenseProvider, byte[] key, byte[] componentName, int version) =>
        throw new NotSupportedException("No licence data is made by this stand-in.");

    protected virtual LicenseDescriptor? GetLicense(string? licenseKey, LicenseUsageMode usageMode, bool allowExceptions, ref string? checkedKey) {
        checkedKey = licenseKey?.Trim();
        return null;
    }

    protected virtual LicenseDescriptor? GetLicense(string? licenseKey, LicenseContext context, Type? type) {
        string? checkedKey = null;
        return GetLicense(licenseKey, context.UsageMode, false, ref checkedKey);
    }
}
