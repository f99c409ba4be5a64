using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Storage;

/// <summary>
/// The server's SQLite database, Server.db in the data folder. Values always go in as parameters.
/// </summary>
public class ServerDatabase
{
    public const string FileName = "Server.db";

    private readonly string _connectionString;

    public ServerDatabase(GlobalAppSettings globalAppSettings)
    {
        FilePath = Path.Combine(globalAppSettings.DataDir, FileName);
        // Each call opens its own connection. With pooling off, closing it releases the file.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = FilePath, Pooling = false }.ToString();
    }

    public string FilePath { get; }

    /// <summary>
    /// Creates the tables of Schema.sql that do not exist yet.
    /// </summary>
    public async Task CreateTablesAsync(CancellationToken cancellationToken)
    {
        // The name must match the embedded resource's logical name.
        using var stream = typeof(ServerDatabase).Assembly.GetManifestResourceStream("Server.Schema.sql")!;
        using var reader = new StreamReader(stream);
        await ExecuteAsync(await reader.ReadToEndAsync(cancellationToken), cancellationToken);
    }

    public async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        using var connection = await OpenAsync(cancellationToken);
        using var command = CreateCommand(connection, sql, parameters);
        // Returns the number of affected rows.
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<T[]> QueryAsync<T>(string sql, Func<SqliteDataReader, T> read, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        using var connection = await OpenAsync(cancellationToken);
        using var command = CreateCommand(connection, sql, parameters);
        using var reader = await command.ExecuteReaderAsync(cancellationToken);

        var rows = new List<T>();
        // All rows are buffered, so the result outlives the connection closed on return.
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(read(reader));
        }

        return rows.ToArray();
    }

    /// <summary>
    /// Runs several commands in one transaction.
    /// </summary>
    public async Task InTransactionAsync(Func<SqliteConnection, Task> work, CancellationToken cancellationToken)
    {
        using var connection = await OpenAsync(cancellationToken);
        using var transaction = connection.BeginTransaction();
        // If work throws, Commit is skipped and disposing the transaction rolls it back.
        await work(connection);
        transaction.Commit();
    }

    public static SqliteCommand CreateCommand(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // Null is bound as SQL NULL. Names include the "@" used in the SQL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        // The caller owns the open connection and disposes it.
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
