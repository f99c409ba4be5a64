namespace Oblatix.ManicTime.Shared.AppSettings;

public record SettingsScope(string Name, string Id)
{
    public static readonly SettingsScope Global = new SettingsScope("", "");
}

public static class SettingsScopes
{
    public static SettingsScope User(int userId) => new SettingsScope("User", userId.ToString());
}

public static class SettingsScopeEncoding
{
    /// <summary>
    /// The scope's path, such as "User/5"; the global scope's path is empty.
    /// </summary>
    public static string GetPathMap(SettingsScope scope)
    {
        return scope.Name.Length == 0 ? "" : $"{scope.Name}/{scope.Id}";
    }
}
