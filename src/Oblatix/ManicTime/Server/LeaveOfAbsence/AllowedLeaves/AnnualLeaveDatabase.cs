using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

public record AnnualLeave(int Id, int UserId);

/// <summary>
/// Annual leaves allowed to users, in the table AnnualLeaves.
/// </summary>
public class AnnualLeaveDatabase(ServerDatabase database)
{
    /// <summary>
    /// Loads every row of every user; callers filter.
    /// </summary>
    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) =>
        database.QueryAsync("SELECT Id, UserId FROM AnnualLeaves", r => new AnnualLeave(r.GetInt32(0), r.GetInt32(1)), cancellationToken);

    /// <summary>
    /// Runs with CancellationToken.None, so it cannot be cancelled once called.
    /// </summary>
    public Task DeleteAsync(int id) =>
        database.ExecuteAsync("DELETE FROM AnnualLeaves WHERE Id = @id", CancellationToken.None, ("@id", id));
}
