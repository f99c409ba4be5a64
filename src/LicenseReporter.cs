/*
 * Builds a license report from the license string stored in the global client settings. A missing
 * or malformed string gives null, and a no-license value gives the default record. Any other value
 * is checked against the shared service, and a null answer from it also yields null.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseReporter
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ISharedService _sharedService;

    public LicenseReporter(GlobalAppSettings globalAppSettings, ISharedService sharedService)
    {
        _globalAppSettings = globalAppSettings;
        _sharedService = sharedService;
    }

    public LicenseRecord BuildLicenseReport()
    {
        ClientSettingsDto clientSettings = _globalAppSettings.GetSnapshotForGlobalScope(null, false)
            .GetClientSettings()
            .DeserializeGlobal();

        // A null settings object or licensing section passes on as a null string, which Parse
        // turns into null.
        ClientSettingsLicensingDto licensing = clientSettings?.Licensing;

        LicenseInfo license = LicenseInfo.Parse(licensing?.License);
        if (license == null)
        {
            return null;
        }

        if (license.Status == LicenseStatus.None)
        {
            return LicenseRecord.Default;
        }

        LicenseCheckRecord check = _sharedService.GetLicenseInfo(license.LicenseKey, license.LicenseSecret);
        if (check == null)
        {
            return null;
        }

        return new LicenseRecord(license, check);
    }
}
