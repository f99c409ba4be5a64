/// <summary>
/// How licence bytes are written as text; hex is the default.
/// </summary>
internal enum ReportFrequency
{
    Hex,
    Base32
}
