using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// A service that runs while the server runs.
/// </summary>
public interface IStartupService
{
    Task StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Starts the startup services in the order they were registered and stops them in reverse.
/// </summary>
public class StartupServiceController(IEnumerable<IStartupService> services)
{
    private readonly IStartupService[] _services = services.ToArray();

    public async Task StartAllServicesAsync(CancellationToken cancellationToken)
    {
        foreach (IStartupService service in _services)
        {
            await service.StartAsync(cancellationToken);
        }
    }

    public async Task StopAllServicesAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        tokenSource.CancelAfter(timeout);

        foreach (IStartupService service in _services.Reverse())
        {
            await service.StopAsync(tokenSource.Token);
        }
    }
}

/// <summary>
/// Opens the storage and creates its tables at start. Only "SQLite" exists.
/// </summary>
public class StorageConfigurationStartupService(ServerDatabase database) : IStartupService
{
    public static string DefaultProviderName { get; set; } = "SQLite";

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await database.CreateTablesAsync(cancellationToken);
        ApplicationLog.WriteInfo("Database: " + database.FilePath);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
