/*
 * Tests UserSessionService's permission rules, the JSON converter for permission entries, the
 * bearer-token handler and the saved email. The token test sends real requests through
 * AuthDelegatingHandler to the fixture's echo endpoint, so it checks the header the server
 * actually received.
 */
using System.Net.Http.Json;
using System.Text.Json;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.Utils;

namespace WorkSessionTracker.Desktop.Tests;

public class SessionTests(LoopbackServer server) : IClassFixture<LoopbackServer>
{
    [Fact]
    public async Task Auth_handler_sends_the_bearer_token_only_while_one_is_held()
    {
        var session = new UserSessionService();
        var client = new HttpClient(new AuthDelegatingHandler(session) { InnerHandler = new HttpClientHandler() })
        {
            BaseAddress = new Uri(server.BaseUrl)
        };

        // No token is held yet, so the echoed Authorization is empty.
        Assert.Equal("", (await client.GetFromJsonAsync<JsonElement>("api/echo-auth")).GetProperty("auth").GetString());
        // Setting the token affects the very next request, with no new client needed.
        session.Token = "tok-9";
        Assert.Equal("Bearer tok-9", (await client.GetFromJsonAsync<JsonElement>("api/echo-auth")).GetProperty("auth").GetString());
        // Clear drops the token, and the header is no longer sent.
        session.Clear();
        Assert.Equal("", (await client.GetFromJsonAsync<JsonElement>("api/echo-auth")).GetProperty("auth").GetString());
    }

    [Fact]
    public void Permission_scopes_follow_the_device()
    {
        var session = new UserSessionService
        {
            Permissions =
            [
                new("Team", "OfficeOnly"), new("team", "Any"), new("Remote", "RemoteOnly"),
                new("Reports", "Any"), new("Odd", "officeonly"),
            ]
        };

        // The first entry of a feature wins, matched without case.
        Assert.Equal((true, false), (session.HasPermission("TEAM", true), session.HasPermission("Team", false)));
        // A true second argument matches OfficeOnly, as with Team above, while false matches
        // RemoteOnly.
        Assert.Equal((false, true), (session.HasPermission("Remote", true), session.HasPermission("Remote", false)));
        // Scope "Any" grants in both cases.
        Assert.Equal((true, true), (session.HasPermission("Reports", true), session.HasPermission("Reports", false)));
        // Scopes match with case, so an unknown spelling grants everywhere.
        Assert.True(session.HasPermission("Odd", false));
        // A feature not in the list is denied. The single-argument call relies on the flag's
        // default value.
        Assert.False(session.HasPermission("Missing"));
    }

    [Fact]
    public void Permission_converter_reads_names_objects_and_leaves_other_kinds_null()
    {
        // Keys match without case, unknown properties are skipped and a missing scope becomes
        // "Any". Numbers, arrays and booleans become null entries.
        var entries = JsonSerializer.Deserialize<List<UserPermissionEntry?>>(
            """["Team", {"Feature":"Reports","DEVICESCOPE":"RemoteOnly","extra":{"a":1}}, {"feature":"Chat"}, 5, ["x", 1], true]""")!;

        Assert.Equal([new("Team", "Any"), new("Reports", "RemoteOnly"), new("Chat", "Any"), null, null, null], entries);
        // A check for a feature the list lacks passes over the nulls.
        Assert.False(new UserSessionService { Permissions = entries! }.HasPermission("Missing"));
        // Writing uses camelCase names and includes both properties.
        Assert.Equal("""{"feature":"Team","deviceScope":"Any"}""", JsonSerializer.Serialize(new UserPermissionEntry("Team", "Any")));
    }

    [Fact]
    public void Saved_email_is_trimmed_kept_over_blank_input_and_cleared()
    {
        // The email is saved outside the test process, and ClearEmail at the end leaves nothing
        // behind.
        EmailPersistenceService.SaveEmail("  ann@example.com ");
        Assert.Equal("ann@example.com", EmailPersistenceService.LoadEmail());
        // Blank input is ignored, so the earlier email stays.
        EmailPersistenceService.SaveEmail("   ");
        Assert.Equal("ann@example.com", EmailPersistenceService.LoadEmail());
        EmailPersistenceService.ClearEmail();
        Assert.Null(EmailPersistenceService.LoadEmail());
    }
}
