/*
 * Owns the server's lifetime. Initialize builds the service provider through a configurator
 * factory, resolves the startup-service controller and the web host, and can start the host; Stop
 * tears these down in order. Initialize runs once per instance, guarded by the service-provider
 * field. Stop wraps each teardown step in ExecuteAndLogError, so one failing step does not skip
 * the rest.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.Host.WindowsService;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Screenshots;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.SystemInformation;
using Microsoft.Extensions.DependencyInjection;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Server.Shell;

public class WebHostController
{
    private readonly GlobalAppSettings _appSettings;
    private readonly FileLoggerWriter _fileLoggerWriter;
    /// <summary>
    /// Supplies the application's running time to the profiler when stopping.
    /// </summary>
    private readonly Func<TimeSpan> _getAppTime;
    private IServiceProvider? _serviceProvider;
    private IWebHost? _webHost;
    private StartupServiceController? _startupServiceController;

    public WebHostController(GlobalAppSettings appSettings, FileLoggerWriter fileLoggerWriter, Func<TimeSpan> getAppTime)
    {
        _appSettings = appSettings;
        _fileLoggerWriter = fileLoggerWriter;
        _getAppTime = getAppTime;
    }

    public void Stop(string reason)
    {
        try
        {
            using (Profiler.NewTask("WebHostController.Stop"))
            {
                ExecuteAndLogError(() =>
                {
                    // With no host created, only the stop message is logged.
                    if (_webHost == null)
                    {
                        ApplicationLog.WriteInfo($"Stopping server ({reason})...");
                        return;
                    }

                    _webHost.Stop(reason);
                });

                ExecuteAndLogError(() =>
                {
                    // The reference is cleared only when the host is disposable.
                    if (_webHost is IDisposable disposable)
                    {
                        disposable.Dispose();
                        _webHost = null;
                    }
                });

                ExecuteAndLogError(() =>
                {
                    // Services get one minute to stop, and the whole wait is cancelled after three
                    // minutes; the resulting cancellation exception is only logged.
                    var tokenSource = new CancellationTokenSource();
                    tokenSource.CancelAfter(TimeSpan.FromMinutes(3));

                    _startupServiceController?.StopAllServicesAsync(TimeSpan.FromMinutes(1), tokenSource.Token).Wait(tokenSource.Token);
                });
            }

            // Profiling stops after the profiler task scope above has closed.
            ExecuteAndLogError(() => ProfilerController.Stop(_getAppTime));
        }
        finally
        {
            // Printed even when opening the profiler task throws.
            ConsoleWriter.Info($"ManicTime Server {SystemInfo.Current.ApplicationVersionString} stopped.");
        }
    }

    private void ExecuteAndLogError(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }

    /// <summary>
    /// Returns the host URL only when start is true and the host starts; otherwise null.
    /// Directories are created before the provider is built.
    /// </summary>
    public string? Initialize<TStartup>(ServerStartupArguments startupArguments, Assembly[] additionalControllerAssemblies, bool start)
        where TStartup : class
    {
        if (_serviceProvider != null)
        {
            throw new InvalidOperationException($"Already initialized.");
        }

        // Relative paths then resolve against the main assembly's folder.
        Directory.SetCurrentDirectory(Path.GetDirectoryName(MainAssembly.Current.Location));

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            WindowsServiceHelper.Initialize(_appSettings);
        }

        FileServer.Initialize(_appSettings);

        // Taken before the try so the finally block can read it.
        IGlobalAppSettingsSnapshot settings = _appSettings.GetSnapshot();

        EnsureDirectoryExists(settings.DataDir());
        EnsureDirectoryExists(settings.LogsDir());

        try
        {
            Console.WriteLine($"ManicTime Server {SystemInfo.Current.ApplicationVersionString} started.");

            StorageConfigurationStartupService.DefaultProviderName = "SQLite";
            ScreenshotStorageConfigurationService.DefaultProviderName = "LocalDisk";

            _serviceProvider = AutofacConfiguratorFactory.Create(_appSettings, startupArguments).Configure();
            _startupServiceController = _serviceProvider.GetRequiredService<StartupServiceController>();

            _webHost = _serviceProvider.GetRequiredService<IWebHost>();
            _webHost.Initialize<TStartup>(additionalControllerAssemblies, _fileLoggerWriter);

            if (start)
            {
                return _webHost.Start() ? _webHost.Url : null;
            }
        }
        finally
        {
            // These diagnostics are logged even when configuration or start throws; the exception
            // still propagates.
            ApplicationLog.WriteInfo("Interactive: " + Environment.UserInteractive);
            ApplicationLog.WriteInfo("Host environment type: " + HostEnvironment.Type);

            DateTime? minActivityDate = settings.MinActivityDate();

            if (minActivityDate.HasValue)
            {
                ApplicationLog.WriteInfo("Minimum activity date: {0}", minActivityDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
        }

        // Reached when start is false.
        return null;
    }

    /// <summary>
    /// Initializes and starts the server with the program's own arguments; gives its URL, or null
    /// when it could not start.
    /// </summary>
    public string? Start(CancellationToken cancellationToken)
    {
        // Element zero of GetCommandLineArgs is the program path, so it is skipped.
        return Start(ServerStartupArguments.Parse(Environment.GetCommandLineArgs()[1..]), cancellationToken);
    }

    public string? Start(ServerStartupArguments startupArguments, CancellationToken cancellationToken)
    {
        // Cancellation is checked once, before any setup; later cancellation does not interrupt
        // initialization.
        cancellationToken.ThrowIfCancellationRequested();

        // Key and IV are loaded before initialization; TripleDesCipher throws until both are set.
        SecretBootstrap.InitializeKey();
        SecretBootstrap.InitializeIv();

        // No extra controller assemblies; a second Start throws from Initialize's
        // already-initialized check.
        return Initialize<Startup>(startupArguments, [], start: true);
    }

    public void Shutdown()
    {
        // Only logs a stop entry; host teardown is done by Stop.
        ApplicationLog.WriteInfo(new ApplicationStopLogEntry());
    }

    /// <summary>
    /// Creates the directory, with any missing parents, and reports it on the console only when it
    /// did not already exist.
    /// </summary>
    private static void EnsureDirectoryExists(string dir)
    {
        if (Directory.Exists(dir))
        {
            return;
        }

        Console.WriteLine("Creating directory: {0}", dir);
        Directory.CreateDirectory(dir);
    }
}
