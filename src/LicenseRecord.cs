using System;

internal record LicenseRecord(LicenseInfo Left, LicenseCheckRecord Right)
{
    /// <summary>
    /// Used before any licence loads: no licence, check not passed.
    /// </summary>
    public static readonly LicenseRecord Default = new LicenseRecord(
        LicenseInfo.None,
        new LicenseCheckRecord(false, default(DateOnly?), ValueProvider.ywt(6), null));
}
