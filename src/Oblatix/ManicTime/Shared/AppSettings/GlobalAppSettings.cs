using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// All settings of the server, kept in Settings.json in the data folder as
/// scope path → root key → JSON value. The global scope's path is empty.
/// </summary>
public class GlobalAppSettings
{
    public const string FileName = "Settings.json";

    private readonly object _syncRoot = new object();
    private readonly SemaphoreSlim _updaterLock = new SemaphoreSlim(1, 1);
    private JObject _settings;

    public GlobalAppSettings(string dataDir)
    {
        DataDir = dataDir;
        _settings = Load();
    }

    public string DataDir { get; }

    private string FilePath => Path.Combine(DataDir, FileName);

    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshot(null, false);

    /// <summary>
    /// Values are looked up in <paramref name="scopes"/> first, then in the global scope; with
    /// <paramref name="reload"/> the file is read again first, so changes made outside the server show.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope[]? scopes, bool reload)
    {
        return new Snapshot(DataDir, Read(reload), [.. scopes ?? [], SettingsScope.Global]);
    }

    /// <summary>
    /// Values are looked up in the global scope first, then in <paramref name="scopes"/>.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(SettingsScope[]? scopes, bool reload)
    {
        return new Snapshot(DataDir, Read(reload), [SettingsScope.Global, .. scopes ?? []]);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default)
    {
        return GetUpdaterAsync([SettingsScope.Global], null, cancellationToken);
    }

    /// <summary>
    /// One updater at a time: waits for the previous one to be disposed, at most
    /// <paramref name="timeout"/> when one is given. The updater writes into the first of
    /// <paramref name="scopes"/>.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        if (!await _updaterLock.WaitAsync(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false))
        {
            throw new TimeoutException("Settings are being updated by someone else.");
        }

        return new Updater(this, Read(false), scopes);
    }

    private JObject Read(bool reload)
    {
        lock (_syncRoot)
        {
            if (reload)
            {
                _settings = Load();
            }

            return (JObject)_settings.DeepClone();
        }
    }

    private JObject Load()
    {
        return File.Exists(FilePath) ? JObject.Parse(File.ReadAllText(FilePath)) : new JObject();
    }

    private void Save(JObject settings)
    {
        lock (_syncRoot)
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(FilePath, settings.ToString(Formatting.Indented));
            _settings = (JObject)settings.DeepClone();
        }
    }

    private class Snapshot : IGlobalAppSettingsSnapshot
    {
        protected readonly JObject Settings;
        protected readonly SettingsScope[] Scopes;

        public Snapshot(string dataDir, JObject settings, SettingsScope[] scopes)
        {
            DataDirectory = dataDir;
            Settings = settings;
            Scopes = scopes;
        }

        public string DataDirectory { get; }

        public T? Get<T>(string key)
        {
            foreach (SettingsScope scope in Scopes)
            {
                if (ScopeValues(scope, false)?[key] is { } value && value.Type != JTokenType.Null)
                {
                    return value.ToObject<T>();
                }
            }

            return default;
        }

        protected JObject? ScopeValues(SettingsScope scope, bool create)
        {
            string path = SettingsScopeEncoding.GetPathMap(scope);
            if (Settings[path] is JObject values)
            {
                return values;
            }

            return create ? (JObject)(Settings[path] = new JObject()) : null;
        }
    }

    private class Updater : Snapshot, IGlobalAppSettingsUpdater
    {
        private readonly GlobalAppSettings _owner;
        private readonly SettingsScope[] _ownScopes;

        /// <summary>
        /// Reads its own scopes, then the global scope; writes its own scopes.
        /// </summary>
        public Updater(GlobalAppSettings owner, JObject settings, SettingsScope[] scopes)
            : base(owner.DataDir, settings, [.. scopes, SettingsScope.Global])
        {
            _owner = owner;
            _ownScopes = scopes;
        }

        public void Set(string key, object? value, SettingsScope? scope = null)
        {
            ScopeValues(scope ?? _ownScopes[0], true)![key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public void Delete(string key)
        {
            foreach (SettingsScope scope in _ownScopes)
            {
                ScopeValues(scope, false)?.Remove(key);
            }
        }

        public string[] GetAllRootKeys()
        {
            return _ownScopes.SelectMany(scope => ScopeValues(scope, false)?.Properties().Select(p => p.Name) ?? []).Distinct().ToArray();
        }

        public Task CommitAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _owner.Save(Settings);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _owner._updaterLock.Release();
        }
    }
}
