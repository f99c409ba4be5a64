using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Storage;

namespace Oblatix.ManicTime.Shared.Users;

public enum ServerUserType
{
    /// <summary>
    /// Stored as its integer value; AddUser in the tests inserts 0 for this type.
    /// </summary>
    ManicTime
}

public class ServerUser
{
    public int UserId { get; set; }
    public ServerUserType UserType { get; set; }
    public string UserKey { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? PasswordHash { get; set; }

    /// <summary>
    /// Set while the user is locked.
    /// </summary>
    public string? LockSecret { get; set; }
}

public class UserDatabaseQuery
{
    /// <summary>
    /// Both filters stay null here, which the query in GetAsync treats as matching every user.
    /// </summary>
    public static readonly UserDatabaseQuery All = new UserDatabaseQuery();

    public ServerUserType? UserType { get; private init; }
    public string? UserKey { get; private init; }

    /// <summary>
    /// Returns a new query and ignores the instance it is called on.
    /// </summary>
    public UserDatabaseQuery WithUserTypeAndKey(ServerUserType userType, string userKey) =>
        new UserDatabaseQuery { UserType = userType, UserKey = userKey };
}

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

    Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

    Task DeleteAsync(int userId, CancellationToken cancellationToken);
}

/// <summary>
/// Users in the table Users.
/// </summary>
public class UserDatabase(ServerDatabase database) : IUserDatabase
{
    private const string SelectUsers = "SELECT UserId, UserType, UserKey, DisplayName, PasswordHash, LockSecret FROM Users ";

    /// <summary>
    /// Each null filter switches its own condition off, so a filter can match on type alone, key
    /// alone, both or neither.
    /// </summary>
    public Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken) =>
        database.QueryAsync(
            SelectUsers + "WHERE (@userType IS NULL OR UserType = @userType) AND (@userKey IS NULL OR UserKey = @userKey)",
            Read, cancellationToken, ("@userType", (int?)query.UserType), ("@userKey", query.UserKey));

    /// <summary>
    /// The ids go as one JSON array that json_each expands, so any count fits in one parameter. For
    /// example, [3,7] matches users 3 and 7, and no ids match nothing.
    /// </summary>
    public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds) =>
        database.QueryAsync(SelectUsers + "WHERE UserId IN (SELECT value FROM json_each(@userIds))",
            Read, cancellationToken, ("@userIds", JsonConvert.SerializeObject(userIds)));

    public Task DeleteAsync(int userId, CancellationToken cancellationToken) =>
        database.ExecuteAsync("DELETE FROM Users WHERE UserId = @userId", cancellationToken, ("@userId", userId));

    /// <summary>
    /// Column order follows SelectUsers; an unknown UserType number is cast without a check.
    /// </summary>
    private static ServerUser Read(SqliteDataReader reader) => new ServerUser
    {
        UserId = reader.GetInt32(0),
        UserType = (ServerUserType)reader.GetInt32(1),
        UserKey = reader.GetString(2),
        DisplayName = reader.IsDBNull(3) ? null : reader.GetString(3),
        PasswordHash = reader.IsDBNull(4) ? null : reader.GetString(4),
        LockSecret = reader.IsDBNull(5) ? null : reader.GetString(5)
    };
}
