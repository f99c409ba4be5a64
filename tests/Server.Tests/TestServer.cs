using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Server.Shell;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests;

/// <summary>
/// A temporary data folder with the given global settings, and the server built on it as the program
/// builds it: either started through WebHostController on a free loopback port, or only its container.
/// </summary>
public sealed class TestServer : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, deleted with all its content in Dispose.
    /// </summary>
    public readonly string DataDir = Directory.CreateTempSubdirectory("server-tests").FullName;
    public readonly GlobalAppSettings AppSettings;
    private readonly WebHostController? _controller;
    private bool _stopped;

    private TestServer(object? globalSettings, bool start)
    {
        var settings = JObject.FromObject(globalSettings ?? new { });
        // Port 0 lets the OS pick a free loopback port; any Url in the given settings is
        // overwritten.
        settings["Url"] = "http://127.0.0.1:0";
        // The settings are stored under a property named by the empty string, where GlobalSettings
        // reads them back.
        File.WriteAllText(Path.Combine(DataDir, "Settings.json"), new JObject { [""] = settings }.ToString());

        AppSettings = new GlobalAppSettings(DataDir);
        var fileLoggerWriter = new FileLoggerWriter(AppSettings.GetSnapshot().LogsDir());
        ApplicationLog.Initialize(fileLoggerWriter);

        if (start)
        {
            _controller = new WebHostController(AppSettings, fileLoggerWriter, () => TimeSpan.FromSeconds(1));
            // A failed start throws here, so a started server never has an empty Url.
            Url = _controller.Start(ServerStartupArguments.Parse(["--data", DataDir]), CancellationToken.None)
                ?? throw new InvalidOperationException("The server did not start.");
        }
        else
        {
            // Builds the container and runs the startup services without a web host; Url stays
            // empty on this path.
            Services = AutofacConfiguratorFactory.Create(AppSettings, ServerStartupArguments.Parse(["--data", DataDir])).Configure();
            Services.GetRequiredService<StartupServiceController>().StartAllServicesAsync(CancellationToken.None).Wait();
        }
    }

    public static TestServer Start(object? globalSettings = null) => new TestServer(globalSettings, true);

    public static TestServer Container(object? globalSettings = null) => new TestServer(globalSettings, false);

    public string Url { get; } = "";

    public IServiceProvider Services { get; } = null!;

    public string Log => File.ReadAllText(Path.Combine(DataDir, "Logs", "Server.log"));

    public JObject GlobalSettings => (JObject)JObject.Parse(File.ReadAllText(Path.Combine(DataDir, "Settings.json")))[""]!;

    public HttpClient Client(string? userKey = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(Url) };
        if (userKey != null)
        {
            client.DefaultRequestHeaders.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(userKey + ":secret")));
        }

        return client;
    }

    /// <summary>
    /// Adds a user with the password "secret", hashed as the README says.
    /// </summary>
    public int AddUser(string userKey, bool administrator = false, string? lockSecret = null)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        // PBKDF2 with SHA-256, 1000 iterations and a 16-byte salt. It is stored as
        // pbkdf2-sha256$1000$salt$hash, with salt and hash in Base64.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2("secret"u8, salt, 1000, HashAlgorithmName.SHA256, 32);
        int userId = Scalar<int>(
            "INSERT INTO Users (UserType, UserKey, DisplayName, PasswordHash, LockSecret) VALUES (0, @key, @name, @hash, @lock) RETURNING UserId",
            ("@key", userKey), ("@name", userKey.ToUpper()), ("@hash", $"pbkdf2-sha256$1000${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}"), ("@lock", lockSecret));
        if (administrator)
        {
            // Administrator rights are a row in ServerRoleUsers for the role Administrators.
            Sql("INSERT INTO ServerRoleUsers (RoleName, UserId) VALUES ('Administrators', @id)", ("@id", userId));
        }

        return userId;
    }

    public void Sql(string sql, params (string Name, object? Value)[] parameters) => Scalar<object>(sql, parameters);

    public T Scalar<T>(string sql, params (string Name, object? Value)[] parameters)
    {
        // Pooling is off, so disposing the connection releases the file and Dispose can delete the
        // folder.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(DataDir, "Server.db")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Null is sent as DBNull.Value so it binds as SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        // No result gives 0L. ChangeType turns SQLite's long into T, for example int; for object
        // the value is returned as it is.
        return (T)Convert.ChangeType(command.ExecuteScalar() ?? 0L, typeof(T));
    }

    public void Stop()
    {
        // _stopped makes Stop run only once, so a test can stop the server and Dispose can still
        // call Stop.
        if (_controller != null && !_stopped)
        {
            _stopped = true;
            _controller.Stop("test finished");
            _controller.Shutdown();
        }
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(DataDir, true);
    }
}
