using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineSchemaType(string Name);

public record TimelineSchema(TimelineSchemaType Type);

public record Timeline(string TimelineKey, int OwnerId, TimelineSchema Schema, string? DeviceName);

public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

    Task<Timeline[]> GetTimelinesAsync(int ownerId, CancellationToken cancellationToken);

    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

/// <summary>
/// Timelines in the table Timelines, their tag entries in TagEntries.
/// </summary>
public class TimelineService(ServerDatabase database) : ITimelineService
{
    /// <summary>
    /// Ends in a space because callers append the WHERE clause directly; Read depends on this
    /// column order.
    /// </summary>
    private const string SelectTimelines = "SELECT TimelineKey, OwnerId, SchemaName, DeviceName FROM Timelines ";

    /// <summary>
    /// SingleOrDefault gives null for no row and throws if more than one row has the key.
    /// </summary>
    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        (await database.QueryAsync(SelectTimelines + "WHERE TimelineKey = @key", Read, cancellationToken, ("@key", timelineKey))).SingleOrDefault();

    public Task<Timeline[]> GetTimelinesAsync(int ownerId, CancellationToken cancellationToken) =>
        database.QueryAsync(SelectTimelines + "WHERE OwnerId = @ownerId", Read, cancellationToken, ("@ownerId", ownerId));

    public async Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        await database.InTransactionAsync(async connection =>
        {
            // Tag entries are deleted before the timeline row they belong to.
            await ServerDatabase.CreateCommand(connection, "DELETE FROM TagEntries WHERE TimelineKey = @key", ("@key", timelineKey)).ExecuteNonQueryAsync(cancellationToken);
            await ServerDatabase.CreateCommand(connection, "DELETE FROM Timelines WHERE TimelineKey = @key", ("@key", timelineKey)).ExecuteNonQueryAsync(cancellationToken);
        }, cancellationToken);

        // Runs after the transaction call returns, also when no row matched; a null user id is
        // logged as the server.
        ApplicationLog.WriteInfo("Timeline {0} deleted by {1}: {2}", timelineKey, deletedByUserId?.ToString() ?? "the server", reason);
    }

    /// <summary>
    /// Column order follows SelectTimelines; a NULL DeviceName becomes null.
    /// </summary>
    private static Timeline Read(SqliteDataReader reader) => new Timeline(
        reader.GetString(0),
        reader.GetInt32(1),
        new TimelineSchema(new TimelineSchemaType(reader.GetString(2))),
        reader.IsDBNull(3) ? null : reader.GetString(3));
}
