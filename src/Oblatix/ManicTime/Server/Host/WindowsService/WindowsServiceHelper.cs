using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
    public static string ServiceName { get; private set; } = MainAssembly.Current.GetName().Name!;

    /// <summary>
    /// The service name can be set with the global setting "WindowsServiceName".
    /// </summary>
    public static void Initialize(GlobalAppSettings appSettings)
    {
        ServiceName = appSettings.GetSnapshot().Get<string>("WindowsServiceName") ?? ServiceName;
    }
}
