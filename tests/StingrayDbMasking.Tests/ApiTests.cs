/*
 * Runs the example app in process through WebApplicationFactory against a live PostgreSQL reached
 * through the configured connection "demo". Connection 0's provider is overridden with Auto so it
 * must be detected, and a second connection named "closed" points at port 1, which is expected not
 * to open. Each test gets a fresh app and a client carrying the API key. Dispose deletes the
 * default store file, so profile and audit ids restart at 1. Assertions match raw JSON text,
 * relying on the camelCase names and string enums of RemoteContract.JsonOptions.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using StingrayDbMasking.Models;
using StingrayDbMasking.Remote;
using Xunit;

namespace StingrayDbMasking.Tests;

/// <summary>The example app's jobs, against the PostgreSQL that tests/run starts.</summary>
public sealed class ApiTests : IDisposable
{
    /// <summary>
    /// Masks customers.email with email() for the analyst role; the constructor adds a second rule
    /// on name.
    /// </summary>
    private readonly MaskingProfile profile = Masking("email", "email()");
    private readonly WebApplicationFactory<Program> app;
    private readonly HttpClient client;

    public ApiTests()
    {
        // Keeps the first and last characters of name with xxx between them.
        profile.Rules.Add(new("public", "customers", "name", "partial(1,\"xxx\",1)"));
        app = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b
            .UseSetting("StingrayDbMasking:Connections:0:Provider", "Auto")
            .UseSetting("StingrayDbMasking:Connections:1:Name", "closed")
            .UseSetting("StingrayDbMasking:Connections:1:ConnectionString", "Host=localhost;Port=1"));
        client = app.CreateClient(new() { BaseAddress = new("http://localhost/api/dbmasking/") });
        client.DefaultRequestHeaders.Add("X-StingrayDbMasking-Key", "change-me");
    }

    [Fact]
    public async Task ApiNeedsTheKey()
    {
        // A client without the key header is refused with 401, while the keyed client lists
        // email() among the functions.
        Assert.Equal(401, (int)(await app.CreateClient().GetAsync("api/dbmasking/providers")).StatusCode);
        Assert.Contains("\"email()\"", await client.GetStringAsync("providers"));
    }

    [Fact]
    public async Task ConnectionIsDetectedTestedAndRead()
    {
        Assert.Contains("\"demo\"", await client.GetStringAsync("connections"));
        // Reports PostgreSql because connection 0 is Auto and must be detected.
        Assert.Equal("\"PostgreSql\"", await client.GetStringAsync("connections/demo/provider"));
        // The message is the display name followed by the server version, which is expected to
        // start with 1.
        Assert.Contains("\"success\":true,\"message\":\"PostgreSQL 1", await Post("connections/demo/test", null));
        Assert.Contains("\"customers\"", await client.GetStringAsync("connections/demo/schema?refresh=true"));
        Assert.Contains("\"analyst\"", await client.GetStringAsync("connections/demo/users"));
    }

    [Fact]
    public async Task ApplyMasksForMaskedUsersAndRemoveRestores()
    {
        // Only generates the script; the next call runs it and must report Applied with a current
        // timestamp.
        Assert.Contains("REVOKE SELECT ON", await Post("script", profile));
        Assert.Contains("\"status\":\"Applied\",\"lastAppliedAt\":\"20", await Post("apply", profile));
        // analyst is a masked user, so it sees the email with only its first character kept and
        // the name reduced to its first and last characters.
        Assert.Contains("[\"1\",\"aXXX@XXXX.com\",\"Axxxh\"]", await Preview("analyst"));
        // auditor is not in MaskedUsers, so the preview uses the plain schema and shows real data.
        Assert.Contains("alice@example.com", await Preview("auditor"));
        Assert.Contains("\"status\":\"Removed\"", await Post("remove", profile));
        // After removal the view is gone, so the same search_path falls through to the base table.
        Assert.Contains("alice@example.com", await Preview("analyst"));
    }

    [Fact]
    public async Task FaultsAreReported()
    {
        Assert.Contains("\"UnsupportedFunction\"", await Post("script", Masking("email", "foo()")));
        Assert.Contains("\"ColumnNotFound\"", await Post("script", Masking("nope", "email()")));
        Assert.Contains("\"ConnectionNotFound\"", await Post("apply", Masking("email", "email()", "nowhere")));
        // With detection, the failed open of "closed" is skipped and no provider is left.
        Assert.Contains("\"ProviderNotDetected\"", await Post("script", Masking("email", "email()", "closed")));
        // With an explicit provider the open error reaches TestConnectionAsync and is returned as
        // the message.
        Assert.Contains("\"success\":false,\"message\":\"Failed to connect", await Post("connections/closed/test?provider=PostgreSql", null));
    }

    [Fact]
    public async Task ProfilesAreKept()
    {
        Assert.Contains("\"id\":1", await Post("profiles", profile));
        Assert.Contains("\"id\":2", await Post("profiles", Masking("name", "default()")));
        Assert.Contains("\"id\":2", await client.GetStringAsync("profiles/by-name/name"));
        Assert.Contains("\"name\":\"email\"", await client.GetStringAsync("profiles/1"));
        // Resaving id 1 replaces the stored profile in place, giving the name and status checked
        // at the end.
        await Post("profiles", new MaskingProfile { Id = 1, Name = "renamed" });
        await client.PutAsJsonAsync("profiles/1/status", new StatusUpdate(MaskingStatus.Applied, DateTimeOffset.UnixEpoch), RemoteContract.JsonOptions);
        await client.DeleteAsync("profiles/2");
        // After id 2 is deleted, only the renamed profile remains, with the Applied status and the
        // epoch date.
        Assert.Matches("^\\[{\"id\":1,\"name\":\"renamed\",[^{]*\"Applied\",\"lastAppliedAt\":\"1970-[^{]*}]$", await client.GetStringAsync("profiles"));
    }

    [Fact]
    public async Task AuditNamesTheForwardedUser()
    {
        await Post("audit", new MaskingAuditEntry { ProfileId = 2 });
        // The user header is percent-encoded UTF-8; the audit JSON holds it with its non-ASCII
        // character escaped.
        client.DefaultRequestHeaders.Add("X-StingrayDbMasking-User", "J%C3%BCrgen");
        await Post("audit", new MaskingAuditEntry { ProfileId = 1 });
        // The newest entry comes first, so id 2 leads.
        Assert.Matches("^\\[{\"id\":2,.*\"J\\\\u00FCrgen\",\"timestamp\":\"20.*\"api\"", await client.GetStringAsync("audit"));
        // Filtering by profile 1 leaves only the second entry, whose id is 2.
        Assert.Matches("^\\[{\"id\":2,[^]]*}]$", await client.GetStringAsync("audit?profileId=1"));
    }

    [Fact]
    public async Task PageListsStoredProfiles()
    {
        await Post("profiles", profile);
        // The UI page at /dbmasking shows each stored profile's name in a table cell.
        Assert.Contains("<td>email</td>", await client.GetStringAsync("/dbmasking"));
    }

    public void Dispose()
    {
        app.Dispose();
        // Deletes the default store file in the working directory so the next test starts empty.
        File.Delete("dbmasking-profiles.json");
    }

    /// <summary>
    /// Builds a one-rule profile on public.customers that masks for analyst.
    /// </summary>
    private static MaskingProfile Masking(string column, string function, string connection = "demo")
        => new() { Name = column, ConnectionName = connection, MaskedUsers = ["analyst"], Rules = [new("public", "customers", column, function)] };

    private Task<string> Preview(string user) => Post("preview", new PreviewRequest(profile, "public", "customers", user));

    /// <summary>
    /// Returns the body whatever the status code, so error bodies can be asserted too.
    /// </summary>
    private async Task<string> Post(string url, object? body)
        => await (await client.PostAsJsonAsync(url, body, RemoteContract.JsonOptions)).Content.ReadAsStringAsync();
}
