using System.Net;
using System.Net.Http.Json;
using Newtonsoft.Json.Linq;

namespace Server.Tests;

public class AdminEndpointTests
{
    [Fact]
    public async Task LicenseIsSavedByAdministratorsOnly()
    {
        using var server = TestServer.Start();
        server.AddUser("admin", administrator: true);
        server.AddUser("joe");

        // No credentials and an unknown user are both refused with 401 before any role check.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client().GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client("nobody").GetAsync("/ui-api/license")).StatusCode);

        var joe = server.Client("joe");
        // Ordinary users may read and check the licence but not save it; reading with nothing
        // stored gives 204.
        Assert.Equal(HttpStatusCode.NoContent, (await joe.GetAsync("/ui-api/license")).StatusCode);
        Assert.Equal(
            """{"errorMessage":null,"freeUpgradeExpirationDate":null,"quantity":null}""",
            await joe.GetStringAsync("/ui-api/license/check?licenseName=a&licenseKey=b"));
        // The refused save must leave the global settings untouched.
        Assert.Equal(HttpStatusCode.Forbidden, (await joe.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).StatusCode);
        Assert.Null(server.GlobalSettings["ClientSettings"]);

        var admin = server.Client("admin");
        string? Stored() => (string?)server.GlobalSettings.SelectToken("ClientSettings.Licensing.License");
        (await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "license", licenseName = "Name", licenseKey = "Key" })).EnsureSuccessStatusCode();
        string? licensed = Stored();
        Assert.NotNull(licensed);

        (await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "trial" })).EnsureSuccessStatusCode();
        string? trial = Stored();
        Assert.NotNull(trial);
        Assert.NotEqual(licensed, trial);

        (await admin.PostAsJsonAsync("/ui-api/license", new { licenseType = "other" })).EnsureSuccessStatusCode();
        Assert.Equal(trial, Stored());
    }

    [Fact]
    public async Task ScreenshotSettingsRoundTrip()
    {
        using var server = TestServer.Start();
        server.AddUser("admin", administrator: true);
        server.AddUser("joe");
        var admin = server.Client("admin");

        (await admin.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/shots&isPathDefault=false&daysLimitValue=30", null)).EnsureSuccessStatusCode();
        Assert.Equal("""{"enabled":true,"dir":"/shots","keepDays":30}""", await admin.GetStringAsync("/ui-api/screenshotsSettings"));

        (await admin.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();
        Assert.Equal("""{"enabled":false,"dir":"/shots","keepDays":30}""", await admin.GetStringAsync("/ui-api/screenshotsSettings"));

        (await admin.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=true&path=/other&isPathDefault=true", null)).EnsureSuccessStatusCode();
        Assert.Equal("""{"enabled":true,"dir":null,"keepDays":null}""", await admin.GetStringAsync("/ui-api/screenshotsSettings"));

        // Reading these settings also needs an administrator.
        Assert.Equal(HttpStatusCode.Forbidden, (await server.Client("joe").GetAsync("/ui-api/screenshotsSettings")).StatusCode);
    }

    [Fact]
    public async Task OpenIdConnectHidesScreenshotFolderAndIgnoresSaves()
    {
        using var server = TestServer.Start(new
        {
            AuthenticationType = "OpenIdConnect",
            Screenshots = new { Enabled = true, Dir = "/shots", KeepDays = 7 }
        });
        server.AddUser("admin", administrator: true);
        var admin = server.Client("admin");

        (await admin.PostAsync("/ui-api/screenshotsSettings?screenshotsEnabled=false", null)).EnsureSuccessStatusCode();

        Assert.Equal("""{"enabled":true,"dir":null,"keepDays":null}""", await admin.GetStringAsync("/ui-api/screenshotsSettings"));
        Assert.Equal("/shots", (string?)server.GlobalSettings.SelectToken("Screenshots.Dir"));
    }

    [Fact]
    public async Task SetupAnswersDeploymentContentAndChecksUsers()
    {
        using var server = TestServer.Start(new { DeploymentContent = new { Server = new { Password = "pw" } } });
        server.AddUser("admin", administrator: true);
        server.AddUser("locked", lockSecret: "x");
        server.AddUser("joe");
        var admin = server.Client("admin");

        var joe = server.Client("joe");
        Assert.Equal(HttpStatusCode.Forbidden, (await joe.PostAsync("/ui-api/setup", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await joe.GetAsync("/ui-api/setup/checkUser?clientUsername=admin")).StatusCode);

        // The GET answer echoes DeploymentContent as stored; only the download fills in url and
        // _override.
        Assert.Equal("""{"server":{"url":null,"password":"pw"},"_override":null}""", await admin.GetStringAsync("/ui-api/setup"));

        async Task<string> CheckUser(string name) => await admin.GetStringAsync($"/ui-api/setup/checkUser?clientUsername={name}");
        // 0 is for empty or unknown names, 1 for a locked user and 2 for an unlocked one. LOCKED
        // matches either the key ignoring case or the display name, which AddUser sets to the key
        // in upper case.
        Assert.Equal("0", await CheckUser(""));
        Assert.Equal("0", await CheckUser("nobody"));
        Assert.Equal("1", await CheckUser("LOCKED"));
        Assert.Equal("2", await CheckUser("admin"));

        // The download is indented JSON with the server's own URL, without its trailing slash, and
        // _override set to forbid.
        var download = await admin.PostAsync("/ui-api/setup", null);
        Assert.Equal("attachment; filename=ManicTimeTrackerSettings.json", download.Content.Headers.ContentDisposition?.ToString());
        string json = await download.Content.ReadAsStringAsync();
        Assert.Contains(Environment.NewLine + "  ", json);
        Assert.True(JToken.DeepEquals(
            JObject.FromObject(new { server = new { url = server.Url.TrimEnd('/'), password = "pw" }, _override = "forbid" }),
            JObject.Parse(json)));
    }
}
