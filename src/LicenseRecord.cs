/*
 * Pairs license info with its check details, and offers one shared default built from
 * LicenseInfo.None.
 */
using System;

internal record LicenseRecord(LicenseInfo Info, LicenseCheckRecord Details)
{
    public static readonly LicenseRecord Default = new LicenseRecord(
        LicenseInfo.None,
        new LicenseCheckRecord(false, default(DateOnly?), ValueProvider.GetInt32(6), null));
}
