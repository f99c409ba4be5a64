using System;

/// <summary>
/// Equality compares all four values; FreeUpgradeExpirationDate and Quantity may be null.
/// </summary>
internal record LicenseCheckRecord(bool TheLicenseHasExpired, DateOnly? FreeUpgradeExpirationDate, int? Quantity, string KeyHash);
