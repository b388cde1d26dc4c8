/*
 * Tests ApiService against a fake HTTP handler, so no network is used. The tests check the request
 * line and body each call sends, how camelCase JSON replies become result objects, and how
 * failures become an error text plus a status code. ReplyHandler records every request so the
 * assertions can read it afterwards. The static Api helper wraps a handler in an HttpClient with a
 * loopback base address, and the other test classes reuse it. The daily summary case changes the
 * TZ variable, so this collection runs with parallelization turned off.
 */
using System.Net;
using System.Text;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.Tests;

/// <summary>
/// Answers each request with the reply its route gives (or one fixed reply) and keeps every
/// request as "METHOD path?query" with its body.
/// </summary>
public sealed class ReplyHandler(Func<string, (HttpStatusCode Status, string Body)> route) : HttpMessageHandler
{
    /// <summary>
    /// This constructor gives every request the same status and body, whatever its route.
    /// </summary>
    public ReplyHandler(HttpStatusCode status, string body) : this(_ => (status, body)) { }

    /// <summary>
    /// Entries are kept in arrival order, and the list is locked while adding because calls may
    /// overlap. Tests clear it between steps so that they look only at later calls.
    /// </summary>
    public List<(string Request, string? Body)> Requests { get; } = new();
    public HttpRequestMessage? LastRequest { get; private set; }
    /// <summary>
    /// Reading this before any request has arrived throws, because [^1] on an empty list is out of
    /// range.
    /// </summary>
    public string? LastBody => Requests[^1].Body;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        LastRequest = request;
        var line = $"{request.Method} {request.RequestUri!.PathAndQuery}";
        // The content is read to a string so the body can be compared later. Requests without
        // content, such as GETs, record null.
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add((line, body));
        // The route gets the same line that was recorded, for example "GET /api/rustdesk/rules",
        // with the query string included.
        var (status, reply) = route(line);
        // Every reply is labelled as JSON, even an empty body or raw text, so the service's error
        // parsing is exercised on those cases too.
        return new HttpResponseMessage(status) { Content = new StringContent(reply, Encoding.UTF8, "application/json") };
    }
}

// Runs alone: the daily summary case switches the local time zone.
[CollectionDefinition(nameof(ApiServiceTests), DisableParallelization = true)]
[Collection(nameof(ApiServiceTests))]
public class ApiServiceTests
{
    public static ApiService Api(HttpMessageHandler handler) =>
        new(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/") });

    [Fact]
    public async Task Login_posts_the_credentials_and_reads_the_camelCase_reply()
    {
        var handler = new ReplyHandler(HttpStatusCode.OK,
            """{"token":"t1","message":"ok","user":{"id":"u1","name":"Ann","email":"a@x","roles":["Admin"],"userType":"Developer","permissions":["Team",{"feature":"Reports","deviceScope":"OfficeOnly"}]}}""");

        var result = await Api(handler).LoginAsync("a@x", "pw");

        Assert.True(result.IsSuccess);
        Assert.Equal("t1", result.Data!.Token);
        // A bare string permission is expected to become an entry with scope "Any", while an
        // object keeps its deviceScope.
        Assert.Equal([new UserPermissionEntry("Team", "Any"), new UserPermissionEntry("Reports", "OfficeOnly")], result.Data.User.Permissions);
        Assert.Equal((HttpMethod.Post, "/api/auth/login"), (handler.LastRequest!.Method, handler.LastRequest.RequestUri!.AbsolutePath));
        // The comparison is exact, so property order and camelCase names both matter.
        Assert.Equal("""{"email":"a@x","password":"pw"}""", handler.LastBody);
    }

    [Fact]
    public async Task Failures_carry_the_server_message_or_a_status_message_and_the_status_code()
    {
        var fromJson = await Api(new ReplyHandler(HttpStatusCode.Conflict, """{"message":"Already working"}""")).ResumeWorkAsync(1);
        // A JSON object's "message" property becomes the error, and 409 is kept as the status
        // code.
        Assert.Equal(("Already working", 409), (fromJson.Error, fromJson.StatusCode));

        // A body that is a JSON string is used as the message itself.
        var fromString = await Api(new ReplyHandler(HttpStatusCode.BadRequest, "\"No open pause\"")).ResumeWorkAsync(1);
        Assert.Equal(("No open pause", 400), (fromString.Error, fromString.StatusCode));

        // An empty body falls back to a fixed text chosen by status, and 401 gets the credentials
        // text.
        var fromStatus = await Api(new ReplyHandler(HttpStatusCode.Unauthorized, "")).StartWorkAsync(1, "Docs");
        Assert.False(fromStatus.IsSuccess);
        Assert.Equal(("Invalid credentials. Please check your email and password.", 401), (fromStatus.Error, fromStatus.StatusCode));

        // A body that is not JSON is cut to 200 characters plus an ellipsis: 250 x's become 200
        // x's followed by "…".
        var raw = await Api(new ReplyHandler(HttpStatusCode.InternalServerError, new string('x', 250))).ResumeWorkAsync(1);
        Assert.Equal(new string('x', 200) + "…", raw.Error);
    }

    [Fact]
    public async Task No_connection_and_a_null_body_fail_with_status_0()
    {
        // Nothing listens on port 1, so the connection is refused.
        var api = new ApiService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1/") });
        // A refused connection has no HTTP status, so the code is 0.
        var refused = await api.GetSessionStatusAsync();
        Assert.Equal(("Unable to connect to the server. Please check your network.", 0), (refused.Error, refused.StatusCode));

        // A JSON null on a 200 reply still fails, again with status 0.
        var empty = await Api(new ReplyHandler(HttpStatusCode.OK, "null")).GetSessionStatusAsync();
        Assert.Equal(("The server returned an empty response.", 0), (empty.Error, empty.StatusCode));
    }

    [Fact]
    public async Task Daily_summary_reads_an_array_an_object_or_null_under_data()
    {
        // netWork and totalPause are TimeSpan strings, so "01:30:00" reads as 90 minutes.
        const string one = """{"sessionId":4,"startUtc":"2026-12-14T08:00:00Z","endUtc":null,"netWork":"01:30:00","totalPause":"00:10:00"}""";

        // The second element is the same object with sessionId 5.
        var array = await Api(new ReplyHandler(HttpStatusCode.OK, $$"""{"data":[{{one}},{{one.Replace("\"sessionId\":4", "\"sessionId\":5")}}]}""")).GetDailySummaryAsync();
        Assert.Equal([4, 5], array.Data!.Select(s => s.SessionId));
        Assert.Equal((TimeSpan.FromMinutes(90), TimeSpan.FromMinutes(10)), (array.Data![0].NetWork, array.Data[0].TotalPause));
        // StartUtc is compared after ToUniversalTime, so the check holds whichever Kind the parsed
        // value carries.
        Assert.Equal(new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc), array.Data[0].StartUtc.ToUniversalTime());

        // A single object under "data" is expected back as a one-element list.
        var single = await Api(new ReplyHandler(HttpStatusCode.OK, $$"""{"data":{{one}}}""")).GetDailySummaryAsync();
        Assert.Equal(4, single.Data!.Single().SessionId);

        // A null "data" is a success with an empty list, not a failure.
        var none = await Api(new ReplyHandler(HttpStatusCode.OK, """{"data":null}""")).GetDailySummaryAsync();
        Assert.True(none.IsSuccess);
        Assert.Empty(none.Data!);

        var failed = await Api(new ReplyHandler(HttpStatusCode.NotFound, "")).GetDailySummaryAsync();
        Assert.Equal(("The requested resource was not found.", 404), (failed.Error, failed.StatusCode));

        // The offset sent is the one in force on the requested day, daylight saving included.
        var zone = Environment.GetEnvironmentVariable("TZ");
        // TZ sets the local zone on Unix-like systems, and ClearCachedData makes
        // TimeZoneInfo.Local read it again. In July Berlin is on summer time, UTC+2, so
        // offsetMinutes must be 120 rather than the winter 60.
        Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var summer = new ReplyHandler(HttpStatusCode.OK, """{"data":[]}""");
            await Api(summer).GetDailySummaryAsync(new DateTime(2026, 7, 1));
            // The date is sent as yyyy-MM-dd after offsetMinutes.
            Assert.Equal("GET /api/session/daily-summary?offsetMinutes=120&date=2026-07-01", summer.Requests[0].Request);
        }
        finally
        {
            // The zone is restored even when an assertion fails, so later tests see the original
            // zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
