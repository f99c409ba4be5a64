using System;
using Oblatix.ManicTime.Shared.AppSettings;

internal class DefaultSharedService : ISharedService {
    private readonly SettingsLoader settingsLoader;
    private readonly GlobalAppSettings globalAppSettings;
    private readonly string configNode = StringResources.ywn(21385);

    public DefaultSharedService(SettingsLoader settingsLoader, GlobalAppSettings a) {
        this.settingsLoader = settingsLoader;
        globalAppSettings = a;
    }

    public LicenseCheckRecord? GetLicenseInfo(string tenantName, string? licenseKey) {
        DateOnly currentSystemDate = globalAppSettings.GetSnapshot(null, ValueProvider.ywt(0) != 0).Get<DateOnly>(StringResources.ywn(23654));
        LicenseDescriptor? defaultLicenseProvider = settingsLoader.ReplaceLicense(configNode, licenseKey);
        if (defaultLicenseProvider == null)
            return null;

        LicensePayload info = new LicensePayload(defaultLicenseProvider.LicenseName);

        bool okCheckCrc = info.Prefix == CryptoHelper.HashBucket(tenantName).PadLeft(ValueProvider.ywt(20), (char)ValueProvider.ywt(21));
        if (!okCheckCrc)
            return null;

        return new LicenseCheckRecord(
            info.ExpiryDate < currentSystemDate,
            info.ExpiryDate,
            info.SeatCount,
            Oblatix.ManicTime.Server.Licensing.LicenseKeyHashGenerator.GenerateHash(licenseKey)
        );
    }

    private class LicensePayload {
        private readonly string prefix;
        private readonly DateOnly expiryDate;
        private readonly int? seatCount;

        public string Prefix => prefix;

        public DateOnly ExpiryDate => expiryDate;

        public int? SeatCount => seatCount;

        public LicensePayload(string licenseName) {
            prefix = licenseName.Substring(ValueProvider.ywt(0), ValueProvider.ywt(20));
            expiryDate = new DateOnly(ValueProvider.ywt(22), ValueProvider.ywt(2), ValueProvider.ywt(2)).AddDays(DecodeDays(licenseName.Substring(ValueProvider.ywt(20), ValueProvider.ywt(20))));
            if (licenseName.Length != ValueProvider.ywt(23))
                seatCount = null;
            else
                seatCount = DecodeSeats(licenseName.Substring(ValueProvider.ywt(24), ValueProvider.ywt(19)));
        }

        private static int DecodeDays(string encoded) {
            byte[] digits = CharByteDecoder.DecodeString(encoded);
            return digits[ValueProvider.ywt(0)] * ValueProvider.ywt(3) * ValueProvider.ywt(3) + digits[ValueProvider.ywt(2)] * ValueProvider.ywt(3) + digits[ValueProvider.ywt(18)];
        }

        private static int DecodeSeats(string encoded) {
            byte[] digits = CharByteDecoder.DecodeString(encoded);
            return digits[ValueProvider.ywt(0)] * ValueProvider.ywt(3) * ValueProvider.ywt(3) * ValueProvider.ywt(3) + digits[ValueProvider.ywt(2)] * ValueProvider.ywt(3) * ValueProvider.ywt(3) + digits[ValueProvider.ywt(18)] * ValueProvider.ywt(3) + digits[ValueProvider.ywt(20)];
        }
    }
}
