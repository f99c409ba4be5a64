using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// A productivity rule assigned to a settings scope; SettingsPath is the scope's path, such as "User/5".
/// </summary>
public record RuleAssignment(int Id, string SettingsPath);

public class AssignmentUpdaterFactory(ServerDatabase database)
{
    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        new AssignmentUpdater(database, await database.QueryAsync("SELECT Id, SettingsPath FROM RuleAssignments", r => new RuleAssignment(r.GetInt32(0), r.GetString(1)), cancellationToken));
}

/// <summary>
/// Collects deletions of rule assignments and writes them in one transaction on commit.
/// </summary>
public class AssignmentUpdater(ServerDatabase database, RuleAssignment[] assignments) : IDisposable
{
    private readonly HashSet<int> _deleted = new HashSet<int>();

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Func<RuleAssignment, bool> predicate) => _deleted.UnionWith(assignments.Where(predicate).Select(a => a.Id));

    public Task CommitAsync(CancellationToken cancellationToken) =>
        database.InTransactionAsync(async connection =>
        {
            foreach (int id in _deleted)
            {
                await ServerDatabase.CreateCommand(connection, "DELETE FROM RuleAssignments WHERE Id = @id", ("@id", id)).ExecuteNonQueryAsync(cancellationToken);
            }
        }, cancellationToken);

    public void Dispose()
    {
    }
}
