using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Logging;

namespace Server.Shell;

public static class Program
{
    public static int Main(string[] args)
    {
        var appTime = Stopwatch.StartNew();
        var arguments = ServerStartupArguments.Parse(args);
        if (arguments.Json)
        {
            // Set before anything writes, so all later console output is JSON.
            ConsoleWriter.Output = new JsonSerializedConsoleWriterOutput();
        }

        var appSettings = new GlobalAppSettings(arguments.DataDir);
        var fileLoggerWriter = new FileLoggerWriter(appSettings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(fileLoggerWriter);
        var controller = new WebHostController(appSettings, fileLoggerWriter, () => appTime.Elapsed);

        // ServiceBase.Run blocks until the service stops, so this path always exits with 0.
        if (arguments.Service && OperatingSystem.IsWindows())
        {
            HostEnvironment.Type = HostEnvironmentType.WindowsService;
            ServiceBase.Run(new WebHostService(controller));
            controller.Shutdown();
            return 0;
        }

        using var stopRequested = new ManualResetEventSlim();
        // Cancel = true keeps the runtime from ending the process at once, so the Stop and
        // Shutdown calls below still run.
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopRequested.Set(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopRequested.Set(); });

        // Null means the start failed; the wait is then skipped and the exit code is 1.
        string? url = controller.Start(arguments, CancellationToken.None);
        if (url == null)
        {
            ConsoleWriter.Info($"The server could not start; see {fileLoggerWriter.FilePath}.");
        }
        else
        {
            ConsoleWriter.Info($"Listening on {url}. Press Ctrl+C to stop.");
            stopRequested.Wait();
        }

        // Stop and Shutdown run on both paths, including a failed start.
        controller.Stop(url == null ? "start failed" : "stop signal received");
        controller.Shutdown();
        return url == null ? 1 : 0;
    }
}
