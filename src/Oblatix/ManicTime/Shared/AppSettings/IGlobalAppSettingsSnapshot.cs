namespace Oblatix.ManicTime.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    string DataDirectory { get; }

    /// <summary>
    /// The value of the first scope that holds the key; default when none does.
    /// </summary>
    T? Get<T>(string key);
}

public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    /// <summary>
    /// Sets the key in <paramref name="scope"/>, by default in the updater's own scope.
    /// </summary>
    void Set(string key, object? value, SettingsScope? scope = null);

    void Delete(string key);

    string[] GetAllRootKeys();

    Task CommitAsync(CancellationToken cancellationToken = default);
}
