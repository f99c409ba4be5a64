using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class GlobalAppSettingsExtensions
{
    public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.DataDirectory;

    public static string LogsDir(this IGlobalAppSettingsSnapshot settings) => Path.Combine(settings.DataDir(), "Logs");

    /// <summary>
    /// Also the address WebHost listens on when nothing is set.
    /// </summary>
    public static string Url(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>(AppSettingsKeys.Url) ?? "http://localhost:8080";

    public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot settings) => settings.Get<DateTime?>(AppSettingsKeys.MinActivityDate);

    public static string AuthenticationType(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<string>(AppSettingsKeys.AuthenticationType) ?? AppSettingsKeys.Authentication.ManicTime;

    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<ScreenshotsSettings>(AppSettingsKeys.Screenshots) ?? new ScreenshotsSettings(false, null, null, null, false);

    /// <summary>
    /// Written to the updater's own scope, the first of its scopes.
    /// </summary>
    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings screenshotsSettings) =>
        updater.Set(AppSettingsKeys.Screenshots, screenshotsSettings);

    /// <summary>
    /// Changes only the switch; folder and days stay as they are.
    /// </summary>
    public static void SetScreenshotsEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) =>
        updater.SetScreenshotsSettings(updater.GetScreenshotsSettings() with { Enabled = enabled });

    /// <summary>
    /// Null when nothing is stored.
    /// </summary>
    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot settings) =>
        settings.Get<DeploymentFileDto>(AppSettingsKeys.DeploymentContent);

    /// <summary>
    /// StoredClientSettings receives null when the key is unset.
    /// </summary>
    public static StoredClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot settings) =>
        new StoredClientSettings(settings.Get<Newtonsoft.Json.Linq.JObject>(AppSettingsKeys.ClientSettings));

    /// <summary>
    /// Always written to the global scope, whatever the updater's own scope is.
    /// </summary>
    public static void SetClientSettings(this IGlobalAppSettingsUpdater updater, ClientSettingsDto clientSettings) =>
        updater.Set(AppSettingsKeys.ClientSettings, clientSettings, SettingsScope.Global);
}
