using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server;

namespace Server.Tests;

public class TimelineTests
{
    /// <summary>
    /// Joe gets a ServerTags timeline and a Tags timeline. Both hold the same 10:00–11:00 Meeting
    /// entry, and joe-pc also holds a 09:00–10:00 Work entry.
    /// </summary>
    private static void AddTimelines(TestServer server, int joe)
    {
        server.Sql("INSERT INTO Timelines VALUES ('joe-tags', @joe, 'ServerTags', NULL), ('joe-pc', @joe, 'Tags', 'JOE-PC')", ("@joe", joe));
        server.Sql("""
            INSERT INTO TagEntries (TimelineKey, StartTime, EndTime, Tags) VALUES
            ('joe-pc', '09:00', '10:00', 'Work'), ('joe-pc', '10:00', '11:00', 'Meeting'), ('joe-tags', '10:00', '11:00', 'Meeting')
            """);
    }

    [Fact]
    public async Task MergeMovesTagEntriesIntoServerTagTimeline()
    {
        using var server = TestServer.Start();
        server.AddUser("admin", administrator: true);
        AddTimelines(server, server.AddUser("joe"));

        var response = await server.Client("admin").PostAsync("/ui-api/myTimelines/merge?timelineKey=joe-pc", null);

        response.EnsureSuccessStatusCode();
        Assert.Equal(0L, server.Scalar<long>("SELECT count(*) FROM Timelines WHERE TimelineKey = 'joe-pc'"));
        Assert.Equal(0L, server.Scalar<long>("SELECT count(*) FROM TagEntries WHERE TimelineKey = 'joe-pc'"));
        // Only one Meeting is expected: the entry identical to one already in joe-tags is not
        // copied again, so joe-tags ends with two rows.
        Assert.Equal("Meeting,Work", server.Scalar<string>("SELECT group_concat(Tags) FROM (SELECT Tags FROM TagEntries WHERE TimelineKey = 'joe-tags' ORDER BY Tags)"));
    }

    [Fact]
    public async Task MergeRefusesWhatCannotBeMerged()
    {
        using var server = TestServer.Start();
        int admin = server.AddUser("admin", administrator: true);
        AddTimelines(server, server.AddUser("joe"));
        server.Sql("INSERT INTO Timelines VALUES ('admin-pc', @admin, 'Tags', 'ADMIN-PC')", ("@admin", admin));

        async Task<HttpStatusCode> Merge(string user, string key) =>
            (await server.Client(user).PostAsync($"/ui-api/myTimelines/merge?timelineKey={key}", null)).StatusCode;

        Assert.Equal(HttpStatusCode.NotFound, await Merge("admin", "unknown"));
        // Admin owns a Tags timeline but no ServerTags timeline to receive its entries.
        Assert.Equal(HttpStatusCode.BadRequest, await Merge("admin", "admin-pc"));
        // The ServerTags timeline itself is refused as a merge source.
        Assert.Equal(HttpStatusCode.BadRequest, await Merge("admin", "joe-tags"));
        // Joe is not an administrator, so he is refused even for his own timeline.
        Assert.Equal(HttpStatusCode.Forbidden, await Merge("joe", "joe-pc"));
        // None of the refused merges removed any of the three entries.
        Assert.Equal(3L, server.Scalar<long>("SELECT count(*) FROM TagEntries"));
    }

    [Fact]
    public async Task ErrorMessageNamesTheTimeline()
    {
        using var server = TestServer.Container();
        AddTimelines(server, server.AddUser("joe"));
        var errorHelper = server.Services.GetRequiredService<ErrorHelper>();
        var error = new InvalidOperationException("boom");

        // A known key adds owner, device and timeline type from the database, while an unknown key
        // gives only the bare key.
        Assert.StartsWith("Error on timeline joe-pc, JOE, JOE-PC, Tags. System.InvalidOperationException: boom",
            await errorHelper.CreateTimelineErrorMessageAsync(error, "joe-pc", CancellationToken.None));
        Assert.StartsWith("Error on timeline unknown. System.InvalidOperationException: boom",
            await errorHelper.CreateTimelineErrorMessageAsync(error, "unknown", CancellationToken.None));
    }
}
