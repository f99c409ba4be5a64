using System;

/// <summary>
/// Equality compares all four values; Date and Count may be null.
/// </summary>
internal record LicenseCheckRecord(bool IsEnabled, DateOnly? Date, int? Count, string Label);
