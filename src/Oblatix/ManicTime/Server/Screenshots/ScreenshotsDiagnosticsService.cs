using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Screenshots;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// Each user's screenshots are in a folder named by the user id in the screenshots folder.
/// </summary>
public class ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
{
    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        string userDir = Path.Combine(ScreenshotStorageConfigurationService.GetScreenshotsDir(globalAppSettings.GetSnapshot()), userId);
        if (Directory.Exists(userDir))
        {
            Directory.Delete(userDir, true);
        }

        return Task.CompletedTask;
    }
}
