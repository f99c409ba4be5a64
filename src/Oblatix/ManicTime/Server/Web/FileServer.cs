using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The folder the server serves static files from: the global setting "WebRootDir", else wwwroot
/// beside the program.
/// </summary>
public static class FileServer
{
    public static string Dir { get; private set; } = Path.Combine(AppContext.BaseDirectory, "wwwroot");

    public static void Initialize(GlobalAppSettings appSettings)
    {
        Dir = appSettings.GetSnapshot().Get<string>("WebRootDir") ?? Dir;
    }
}
