/*
 * Checks a tenant's license key and reports whether it has expired, its expiry date, its seat
 * count and a hash of the key. GetLicenseInfo reads today's date from a global settings snapshot.
 * It then has SettingsLoader replace its license settings with a fixed configuration node and
 * validate the key. The validated license name is parsed by the nested LicensePayload. A record is
 * returned only when the name's prefix matches a padded hash bucket of the tenant name; otherwise,
 * or when validation yields nothing, the result is null.
 */
using System;
using Oblatix.ManicTime.Shared.AppSettings;

internal class DefaultSharedService : ISharedService {
    private readonly SettingsLoader settingsLoader;
    private readonly GlobalAppSettings globalAppSettings;
    /// <summary>
    /// Passed to SettingsLoader.ReplaceLicense on every call, which replaces the loader's static
    /// current settings before the key is validated.
    /// </summary>
    private readonly string configNode = StringResources.GetString(21385);

    public DefaultSharedService(SettingsLoader settingsLoader, GlobalAppSettings a) {
        this.settingsLoader = settingsLoader;
        globalAppSettings = a;
    }

    public LicenseCheckRecord? GetLicenseInfo(string tenantName, string? licenseKey) {
        // This date is used only to compute the expired flag of the returned record.
        DateOnly currentSystemDate = globalAppSettings.GetSnapshot(null, ValueProvider.GetInt32(0) != 0).Get<DateOnly>(StringResources.GetString(23654));
        LicenseDescriptor? defaultLicenseProvider = settingsLoader.ReplaceLicense(configNode, licenseKey);
        if (defaultLicenseProvider == null)
            return null;

        LicensePayload info = new LicensePayload(defaultLicenseProvider.LicenseName);

        // Binds the license to the tenant. The prefix and the pad width share the same length
        // value, and PadLeft never truncates, so a hash bucket longer than that width can never
        // equal the prefix.
        bool okCheckCrc = info.Prefix == CryptoHelper.HashBucket(tenantName).PadLeft(ValueProvider.GetInt32(20), (char)ValueProvider.GetInt32(21));
        if (!okCheckCrc)
            return null;

        // Expired is true only when the expiry date is strictly before today, so a license still
        // counts as current on its expiry day.
        return new LicenseCheckRecord(
            info.ExpiryDate < currentSystemDate,
            info.ExpiryDate,
            info.SeatCount,
            Oblatix.ManicTime.Server.Licensing.LicenseKeyHashGenerator.GenerateHash(licenseKey)
        );
    }

    /// <summary>
    /// Splits a license name into fixed-width fields: a prefix, an encoded day offset right after
    /// it, and an optional encoded seat count.
    /// </summary>
    private class LicensePayload {
        private readonly string prefix;
        private readonly DateOnly expiryDate;
        private readonly int? seatCount;

        public string Prefix => prefix;

        public DateOnly ExpiryDate => expiryDate;

        public int? SeatCount => seatCount;

        public LicensePayload(string licenseName) {
            // Substring throws ArgumentOutOfRangeException when the name is shorter than the
            // prefix and day fields together, and that exception escapes GetLicenseInfo.
            prefix = licenseName.Substring(ValueProvider.GetInt32(0), ValueProvider.GetInt32(20));
            // The expiry is a fixed base date plus the decoded day offset; the day field starts
            // where the prefix ends and has the same length.
            expiryDate = new DateOnly(ValueProvider.GetInt32(22), ValueProvider.GetInt32(2), ValueProvider.GetInt32(2)).AddDays(DecodeDays(licenseName.Substring(ValueProvider.GetInt32(20), ValueProvider.GetInt32(20))));
            // The seat field is read only when the name has exactly the expected full length; any
            // other length leaves the seat count null.
            if (licenseName.Length != ValueProvider.GetInt32(23))
                seatCount = null;
            else
                seatCount = DecodeSeats(licenseName.Substring(ValueProvider.GetInt32(24), ValueProvider.GetInt32(19)));
        }

        private static int DecodeDays(string encoded) {
            byte[] digits = CharByteDecoder.DecodeString(encoded);
            // Reads three digits as a positional number in base b = GetInt32(3): d0*b*b + d1*b +
            // d2, so digits 1, 2, 3 give b²+2b+3.
            return digits[ValueProvider.GetInt32(0)] * ValueProvider.GetInt32(3) * ValueProvider.GetInt32(3) + digits[ValueProvider.GetInt32(2)] * ValueProvider.GetInt32(3) + digits[ValueProvider.GetInt32(18)];
        }

        private static int DecodeSeats(string encoded) {
            byte[] digits = CharByteDecoder.DecodeString(encoded);
            // Same scheme with four digits: d0*b³ + d1*b² + d2*b + d3.
            return digits[ValueProvider.GetInt32(0)] * ValueProvider.GetInt32(3) * ValueProvider.GetInt32(3) * ValueProvider.GetInt32(3) + digits[ValueProvider.GetInt32(2)] * ValueProvider.GetInt32(3) * ValueProvider.GetInt32(3) + digits[ValueProvider.GetInt32(18)] * ValueProvider.GetInt32(3) + digits[ValueProvider.GetInt32(20)];
        }
    }
}
