/// <summary>
/// Holds seven public, non-readonly static string fields initialized to string.Empty, so any code
/// can reassign them and every later reader sees the new value.
/// </summary>
internal static class StringDefaults
{
    public static string DefaultValue = string.Empty;
    public static string DefaultName = string.Empty;
    public static string DefaultSubject = string.Empty;
    public static string DefaultBody = string.Empty;
    public static string DefaultFooter = string.Empty;
    public static string DefaultLabel = string.Empty;
    public static string DefaultNote = string.Empty;
}
