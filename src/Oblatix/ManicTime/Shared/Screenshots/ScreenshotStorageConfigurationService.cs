using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>
/// Screenshots live on the local disk ("LocalDisk", the only provider): in the folder the
/// screenshot settings name, else in Screenshots in the data folder.
/// </summary>
public class ScreenshotStorageConfigurationService(GlobalAppSettings globalAppSettings) : IStartupService
{
    public static string DefaultProviderName { get; set; } = "LocalDisk";

    public static string GetScreenshotsDir(IGlobalAppSettingsSnapshot settings) =>
        settings.GetScreenshotsSettings().Dir ?? Path.Combine(settings.DataDir(), "Screenshots");

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(GetScreenshotsDir(globalAppSettings.GetSnapshot()));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
