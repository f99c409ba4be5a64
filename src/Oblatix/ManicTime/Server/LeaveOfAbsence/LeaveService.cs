using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// Users' leaves, in the table Leaves.
/// </summary>
public class LeaveService(ServerDatabase database)
{
    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM Leaves WHERE UserId = @userId", cancellationToken, ("@userId", userId));
}

/// <summary>
/// Leave types, in the table LeaveTypes; one database holds one tenant.
/// </summary>
public class LeaveTypeDatabase(ServerDatabase database)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM LeaveTypes", cancellationToken);
}
