using System.Reflection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Web;

public interface IWebHost
{
    string Url { get; }

    /// <summary>
    /// Must be called before Start, which uses the host built here.
    /// </summary>
    void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class;

    bool Start();

    void Stop(string reason);
}

/// <summary>
/// ASP.NET Core on Kestrel at the settings' URL. Its services are a child scope of the root
/// container, so controllers get the same singletons as the rest of the server.
/// </summary>
public class WebHost : IWebHost, IDisposable
{
    private readonly IContainer _container;
    private readonly GlobalAppSettings _appSettings;
    private readonly StartupServiceController _startupServiceController;
    private IHost? _host;

    public WebHost(IContainer container, GlobalAppSettings appSettings, StartupServiceController startupServiceController)
    {
        _container = container;
        _appSettings = appSettings;
        _startupServiceController = startupServiceController;
        Url = appSettings.GetSnapshot().Url();
    }

    public string Url { get; private set; }

    public void Initialize<TStartup>(Assembly[] additionalControllerAssemblies, FileLoggerWriter fileLoggerWriter) where TStartup : class
    {
        // Framework log providers are cleared, so ASP.NET Core output goes only to the given file
        // writer and not to the console.
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseServiceProviderFactory(new AutofacChildLifetimeScopeServiceProviderFactory(_container))
            .ConfigureLogging(logging => logging.ClearProviders().AddProvider(new FileLoggerProvider(fileLoggerWriter)))
            .ConfigureWebHostDefaults(web => web
                .UseUrls(Url)
                .UseStartup<TStartup>()
                .ConfigureServices(services =>
                {
                    services.AddAutofacDataProtection(_container);
                    // Each assembly is added as an application part so its controllers are
                    // discovered. An empty array adds nothing here.
                    foreach (Assembly assembly in additionalControllerAssemblies)
                    {
                        services.AddControllers().AddApplicationPart(assembly);
                    }
                }))
            .Build();
    }

    /// <summary>
    /// Starts the startup services, then Kestrel; false when either fails (the error is logged).
    /// </summary>
    public bool Start()
    {
        try
        {
            // Startup services run before Kestrel listens, so no request arrives before the
            // database tables exist. Both waits block because this method is synchronous.
            _startupServiceController.StartAllServicesAsync(CancellationToken.None).GetAwaiter().GetResult();
            _host!.StartAsync().GetAwaiter().GetResult();

            // The bound address wins over the configured one; for example, port 0 in the URL
            // becomes the port Kestrel chose. When the feature or its addresses are absent, the
            // configured URL stays.
            Url = _host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? Url;
            ApplicationLog.WriteInfo("Server started on " + Url);
            return true;
        }
        catch (Exception ex)
        {
            // A failure in either step is logged and reported as false, not thrown.
            ApplicationLog.WriteError(ex);
            return false;
        }
    }

    /// <summary>
    /// Stops only the host, not the startup services. With no host, only the log line is written.
    /// </summary>
    public void Stop(string reason)
    {
        ApplicationLog.WriteInfo($"Stopping server ({reason})...");
        _host?.StopAsync().GetAwaiter().GetResult();
    }

    public void Dispose()
    {
        _host?.Dispose();
        // Cleared so that a later Stop or Dispose does nothing with the disposed host.
        _host = null;
    }
}
