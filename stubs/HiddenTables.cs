// STAND-IN: the project's hidden string and value tables.
// The real tables are not part of this source and are not to be decoded or rebuilt, so this stand-in
// holds no content: every string id gives empty text and every value id gives 0. Whatever depends on
// their real content (the licence engine, the built-in encryption keys) compiles and runs, but cannot
// give real results and never accepts a licence key.
internal static class StringResources
{
    public static string GetString(int id) => string.Empty;
}

internal static class ValueProvider
{
    public static int GetInt32(int id) => 0;
}
