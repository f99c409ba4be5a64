using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserRemovalTests
{
    /// <summary>
    /// These are the per-user tables checked after removal, and the loop below maps each one to the
    /// column holding the user id.
    /// </summary>
    private static readonly string[] Tables = ["Timelines", "TagEntries", "ServerRoleUsers", "Leaves", "Notifications", "AnnualLeaves", "TeamMembers", "RuleAssignments", "Users"];

    /// <summary>
    /// Gives both users data in every place that removal cleans; gives the ids of joe and ann.
    /// </summary>
    private static (int Joe, int Ann) AddUsersWithData(TestServer server)
    {
        int joe = server.AddUser("joe", administrator: true);
        int ann = server.AddUser("ann", administrator: true);
        foreach (int user in new[] { joe, ann })
        {
            // Teams uses OR IGNORE because both passes put their user into the same team 1.
            // LeaveTypes and TagCombinationLists get one row per pass, tied to no user, so they
            // show whether tenant-wide data is kept.
            server.Sql("""
                INSERT INTO Timelines VALUES ('pc-' || @u, @u, 'Tags', 'PC');
                INSERT INTO TagEntries (TimelineKey, StartTime, EndTime, Tags) VALUES ('pc-' || @u, '09:00', '10:00', 'Work');
                INSERT INTO Leaves (UserId) VALUES (@u);
                INSERT INTO Notifications (UserId) VALUES (@u);
                INSERT INTO AnnualLeaves (UserId) VALUES (@u);
                INSERT OR IGNORE INTO Teams (TeamId) VALUES (1);
                INSERT INTO TeamMembers (TeamId, UserId) VALUES (1, @u);
                INSERT INTO RuleAssignments (SettingsPath) VALUES ('User/' || @u);
                INSERT INTO LeaveTypes DEFAULT VALUES;
                INSERT INTO TagCombinationLists DEFAULT VALUES;
                """, ("@u", user));
            Directory.CreateDirectory(Path.Combine(server.DataDir, "Screenshots", user.ToString()));
        }

        // This adds a second, lower-case path for joe only, and removal must clear it too. The
        // check below counts both spellings.
        server.Sql("INSERT INTO RuleAssignments (SettingsPath) VALUES ('user/' || @u)", ("@u", joe));
        using (var updater = server.AppSettings.GetUpdaterAsync([new("User", joe.ToString())], null, default).Result)
        {
            // With no scope given, this lands in joe's User scope passed to GetUpdaterAsync.
            updater.Set("Dashboard", new { Layout = 1 });
            updater.Set("Dashboard", new { Layout = 2 }, new("User", ann.ToString()));
            // The shared scope lists both ids, so removal must edit these values rather than drop
            // them.
            updater.Set("EmailReportRecipients", new[] { joe, ann }, new("", ""));
            updater.Set("CustomWorkTime", new Dictionary<string, object> { [joe.ToString()] = 6, [ann.ToString()] = 8 }, new("", ""));
            updater.CommitAsync().Wait();
        }

        return (joe, ann);
    }

    private static async Task RemoveAsync(TestServer server, int userId)
    {
        var userService = server.Services.GetRequiredService<UserService>();
        var user = (await server.Services.GetRequiredService<IUserDatabase>().GetUsersAsync(default, userId)).Single();
        await userService.RemoveAllUserReferences(user);
    }

    [Fact]
    public async Task RemovingUserDeletesEveryReferenceAndKeepsOthers()
    {
        using var server = TestServer.Container();
        var (joe, ann) = AddUsersWithData(server);

        await RemoveAsync(server, joe);

        foreach (string table in Tables)
        {
            // Ids are cut out of the keys: 'pc-7' from position 4 gives 7, and 'User/7' or
            // 'user/7' from position 6 gives 7.
            string userColumn = table is "Timelines" ? "OwnerId" : table is "TagEntries" ? "CAST(substr(TimelineKey, 4) AS INTEGER)" : table is "RuleAssignments" ? "CAST(substr(SettingsPath, 6) AS INTEGER)" : "UserId";
            Assert.Equal(0L, server.Scalar<long>($"SELECT count(*) FROM {table} WHERE {userColumn} = @u", ("@u", joe)));
            Assert.Equal(1L, server.Scalar<long>($"SELECT count(*) FROM {table} WHERE {userColumn} = @u", ("@u", ann)));
        }

        // Without multitenancy the two shared LeaveTypes rows, one per pass, survive.
        Assert.Equal(2L, server.Scalar<long>("SELECT count(*) FROM LeaveTypes"));
        Assert.False(Directory.Exists(Path.Combine(server.DataDir, "Screenshots", joe.ToString())));
        Assert.True(Directory.Exists(Path.Combine(server.DataDir, "Screenshots", ann.ToString())));
        var settings = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(server.DataDir, "Settings.json")));
        // Joe's settings scope stays but is left empty.
        Assert.Empty((Newtonsoft.Json.Linq.JObject)settings[$"User/{joe}"]!);
        Assert.Equal(2, (int)settings[$"User/{ann}"]!["Dashboard"]!["Layout"]!);
        Assert.Equal([ann], settings[""]!["EmailReportRecipients"]!.ToObject<int[]>()!);
        Assert.Equal([ann.ToString()], ((Newtonsoft.Json.Linq.JObject)settings[""]!["CustomWorkTime"]!).Properties().Select(p => p.Name));
    }

    [Fact]
    public async Task WithMultitenancyTenantDataIsCleared()
    {
        // With multitenancy, tenant-wide tables and every rule assignment are emptied, yet ann's
        // own leaves stay.
        using var server = TestServer.Container(new { Multitenancy = true });
        var (joe, ann) = AddUsersWithData(server);

        await RemoveAsync(server, joe);

        Assert.Equal(0L, server.Scalar<long>("SELECT count(*) FROM LeaveTypes"));
        Assert.Equal(0L, server.Scalar<long>("SELECT count(*) FROM TagCombinationLists"));
        Assert.Equal(0L, server.Scalar<long>("SELECT count(*) FROM RuleAssignments"));
        Assert.Equal(1L, server.Scalar<long>("SELECT count(*) FROM Leaves WHERE UserId = @u", ("@u", ann)));
    }
}
