/// <summary>
/// None is first, so it is the value zero and the default of a LicenseStatus.
/// </summary>
internal enum LicenseStatus
{
    None,
    Active
}
