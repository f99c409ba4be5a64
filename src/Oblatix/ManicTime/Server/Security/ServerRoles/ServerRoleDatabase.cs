using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// Server roles by name, in the table ServerRoleUsers.
/// </summary>
public class ServerRoleDatabase(ServerDatabase database)
{
    public const string Administrators = "Administrators";

    /// <summary>
    /// Role names as stored; the token accessor compares them against Administrators.
    /// </summary>
    public Task<string[]> GetRolesOfUserAsync(int userId, CancellationToken cancellationToken) =>
        database.QueryAsync("SELECT RoleName FROM ServerRoleUsers WHERE UserId = @userId", r => r.GetString(0), cancellationToken, ("@userId", userId));

    /// <summary>
    /// Removes every role row of the user; a user with none is not an error.
    /// </summary>
    public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM ServerRoleUsers WHERE UserId = @userId", cancellationToken, ("@userId", userId));
}
