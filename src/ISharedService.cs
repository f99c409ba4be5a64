/// <summary>
/// Looks up the licence record of a tenant by name; the licence key may be null.
/// </summary>
internal interface ISharedService
{
    LicenseCheckRecord? GetLicenseInfo(string tenantName, string? licenseKey);
}
