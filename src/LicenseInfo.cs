/*
 * Holds a license's status plus its trimmed key and secret, parsing them from one stored string
 * and formatting them back for display. Parse returns null for blank or malformed input, so
 * callers must check the result before reading Status.
 */
using System;

internal record LicenseInfo(LicenseStatus Status, string LicenseKey, string LicenseSecret)
{
    public static readonly LicenseInfo None = new(LicenseStatus.None, null, null);

    /// <summary>
    /// Replaces the positional property so the stored value is trimmed; a null argument stays null.
    /// </summary>
    public string LicenseKey { get; } = LicenseKey?.Trim();

    public string LicenseSecret { get; } = LicenseSecret?.Trim();

    public static LicenseInfo CreateActive(string licenseKey, string licenseSecret)
    {
        return new LicenseInfo(LicenseStatus.Active, licenseKey, licenseSecret);
    }

    public string FormatKey()
    {
        if (Status == LicenseStatus.None)
        {
            return StringResources.GetString(22400);
        }

        if (Status == LicenseStatus.Active
            && !string.IsNullOrEmpty(LicenseKey)
            && !string.IsNullOrEmpty(LicenseSecret))
        {
            return LicenseKey + StringResources.GetString(22410) + LicenseSecret;
        }

        return string.Empty;
    }

    public static LicenseInfo Parse(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (value == StringResources.GetString(22408))
        {
            return new LicenseInfo(LicenseStatus.None, null, null);
        }

        // Only the first two parts are used, so any further parts are dropped; a string without
        // the separator gives null.
        string[] parts = value.Split(StringResources.GetString(22450), StringSplitOptions.None);
        if (parts.Length < 2)
        {
            return null;
        }

        return new LicenseInfo(LicenseStatus.Active, parts[0], parts[1]);
    }
}
