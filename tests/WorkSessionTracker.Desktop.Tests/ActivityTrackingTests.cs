using System.Net;
using System.Text.Json;
using WorkSessionTracker.Desktop.Services;

namespace WorkSessionTracker.Desktop.Tests;

public class ActivityTrackingTests
{
    /// <summary>Idle times in the order the samples ask for them.</summary>
    private sealed class ScriptedIdle(IEnumerable<TimeSpan> idleTimes) : IdleDetectionService
    {
        private readonly Queue<TimeSpan> _idleTimes = new(idleTimes);
        /// <summary>
        /// Dequeue throws once the script is used up, so any unexpected extra sample fails the
        /// test.
        /// </summary>
        public override TimeSpan GetIdleTime() => _idleTimes.Dequeue();
    }

    private static readonly TimeSpan Active = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan Away = TimeSpan.FromSeconds(40);

    /// <summary>Five minutes with 0, 1, 3, 5 and 6 active samples of 6.</summary>
    private static IEnumerable<TimeSpan> FiveMinutes() =>
        new[] { 0, 1, 3, 5, 6 }.SelectMany(active => Enumerable.Range(0, 6).Select(i => i < active ? Active : Away));

    private static string[] Levels(string? batchJson) =>
        JsonDocument.Parse(batchJson!).RootElement.GetProperty("snapshots").EnumerateArray()
            .Select(s => s.GetProperty("level").ToString()).ToArray();

    [Fact]
    public async Task Five_minutes_of_samples_go_out_as_one_batch_of_levels()
    {
        var server = new ReplyHandler(HttpStatusCode.OK, "");
        var session = new UserSessionService { SessionId = 12, WorkPeriodId = 40 };
        var tracking = new ActivityTrackingService(new ScriptedIdle(FiveMinutes()), ApiServiceTests.Api(server), session);

        // The first 29 samples send nothing, and the thirtieth sends the batch.
        for (var i = 0; i < 29; i++) await tracking.SampleAsync();
        Assert.Empty(server.Requests);
        await tracking.SampleAsync();

        var (request, body) = Assert.Single(server.Requests);
        Assert.Equal("POST /api/activity/snapshots", request);
        Assert.Equal(12, JsonDocument.Parse(body!).RootElement.GetProperty("sessionId").GetInt32());
        // Active samples of six map to levels: 0 gives 0, 1 gives 1, 3 gives 2, and 5 or 6 give 3.
        Assert.Equal(["0", "1", "2", "3", "3"], Levels(body));
    }

    [Fact]
    public async Task A_failed_send_keeps_the_snapshots_and_no_work_takes_no_samples()
    {
        var fail = true;
        var server = new ReplyHandler(_ => fail ? (HttpStatusCode.ServiceUnavailable, "") : (HttpStatusCode.OK, ""));
        var session = new UserSessionService { SessionId = 12, WorkPeriodId = 40 };
        var tracking = new ActivityTrackingService(new ScriptedIdle(FiveMinutes().Concat(FiveMinutes())), ApiServiceTests.Api(server), session);

        // These thirty samples form a batch that fails with 503.
        for (var i = 0; i < 30; i++) await tracking.SampleAsync();
        Assert.Equal(5, Levels(server.Requests[0].Body).Length);

        // Paused or ended: samples are not taken (the script would run out if they were).
        session.WorkPeriodId = null;
        // These samples take no idle reading. The script holds only sixty entries, so any reading
        // here would leave the later loop short.
        for (var i = 0; i < 100; i++) await tracking.SampleAsync();
        session.WorkPeriodId = 41;

        fail = false;
        for (var i = 0; i < 30; i++) await tracking.SampleAsync();
        Assert.Equal(2, server.Requests.Count);
        // The retry sends the failed five levels first, then the new five.
        Assert.Equal(["0", "1", "2", "3", "3", "0", "1", "2", "3", "3"], Levels(server.Requests[1].Body));
    }
}
