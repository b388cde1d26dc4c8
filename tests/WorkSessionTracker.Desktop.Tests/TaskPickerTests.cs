/*
 * Tests TaskManagementViewModel and TodaySessionViewsModel over a ReplyHandler. TaskServer gives
 * one item for each task list and pending-task route and "{}" for anything else, after first
 * letting a test override chosen routes. Picker builds the view model with a given current user
 * and loads it before returning it. The tests cover picking a task or a pending task, the status
 * filter, assigning, creating with a parent, error messages and today's report.
 */
using System.Net;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Tests;

public class TaskPickerTests
{
    /// <summary>
    /// An override that returns null falls through to the default routes, while a tuple replaces
    /// them.
    /// </summary>
    private static ReplyHandler TaskServer(Func<string, (HttpStatusCode, string)?>? overrides = null) => new(line =>
        overrides?.Invoke(line) ?? line switch
        {
            _ when line.StartsWith("GET /api/tasks/mine") => (HttpStatusCode.OK, """[{"id":1,"name":"Login page","priority":"High","status":"Pending"}]"""),
            _ when line.StartsWith("GET /api/tasks/unassigned") => (HttpStatusCode.OK, """[{"id":2,"name":"Fix export"}]"""),
            "GET /api/session/pending-tasks" => (HttpStatusCode.OK, """[{"workTaskId":30,"feature":"Docs","accumulatedTime":"00:20:00","createdAt":"2026-12-14T08:00:00Z"}]"""),
            _ => (HttpStatusCode.OK, "{}"),
        });

    private static async Task<TaskManagementViewModel> Picker(ReplyHandler server, string userId = "u1")
    {
        var vm = new TaskManagementViewModel(ApiServiceTests.Api(server), new UserSessionService { CurrentUserId = userId });
        await vm.LoadAsync();
        return vm;
    }

    [Fact]
    public async Task Starting_or_resuming_picks_the_task_and_ends_the_dialog()
    {
        var vm = await Picker(TaskServer());
        var picks = 0;
        // Picked marks the end of the dialog, so each pick increments the count.
        vm.Picked += (_, _) => picks++;

        Assert.Equal("Login page", vm.MyTasks.Single().Name);
        Assert.Equal("Fix export", vm.UnassignedTasks.Single().Name);
        vm.StartTaskCommand.Execute(vm.MyTasks[0]);
        // Starting a listed task sets its name and id and leaves the resume id null.
        Assert.Equal(("Login page", 1, (int?)null), (vm.PickedFeature, vm.PickedTaskId, vm.PickedResumeWorkTaskId));

        var pending = vm.PendingTasks.Single();
        // The accumulated time "00:20:00" is shown as it came.
        Assert.Equal("00:20:00", pending.AccumulatedTimeDisplay);
        await pending.ResumeCommand.ExecuteAsync(null);
        // Resuming clears the name and task id and sets the resume id to the pending workTaskId
        // 30. Picked fires again, for a total of 2.
        Assert.Equal(((string?)null, (int?)null, 30), (vm.PickedFeature, vm.PickedTaskId, vm.PickedResumeWorkTaskId));
        Assert.Equal(2, picks);
    }

    [Fact]
    public async Task Status_filter_assign_and_create_reach_the_server_and_reload()
    {
        var server = TaskServer();
        var vm = await Picker(server, "u7");

        // Setting StatusFilter starts the load command, and awaiting ExecutionTask waits for that
        // reload.
        vm.StatusFilter = "Completed";
        await vm.LoadCommand.ExecutionTask!;
        Assert.Contains(server.Requests, r => r.Request == "GET /api/tasks/mine?status=Completed");
        Assert.Contains(server.Requests, r => r.Request == "GET /api/tasks/unassigned?status=Completed");

        server.Requests.Clear();
        await vm.AssignToMeCommand.ExecuteAsync(vm.UnassignedTasks[0]);
        // The assign body carries the current user id taken from the session, "u7".
        Assert.Equal(("PATCH /api/tasks/2/assign", """{"userId":"u7"}"""), server.Requests[0]);
        // A successful assign reloads the user's own tasks.
        Assert.Contains(server.Requests, r => r.Request.StartsWith("GET /api/tasks/mine"));

        server.Requests.Clear();
        vm.NewTaskName = "  New report ";
        // The parent is the first of the user's own tasks, which has id 1.
        vm.NewTaskParent = vm.MyTasks[0];
        await vm.CreateTaskCommand.ExecuteAsync(null);
        Assert.Equal("POST /api/tasks", server.Requests[0].Request);
        // The name is sent trimmed.
        Assert.Contains("New report", server.Requests[0].Body);
        // The body is multipart form data, so the parent id travels as a part named parentTaskId.
        Assert.Contains("name=parentTaskId", server.Requests[0].Body);
        // After a successful create, the name box and the error are both cleared.
        Assert.Equal(("", ""), (vm.NewTaskName, vm.ErrorMessage));
    }

    [Fact]
    public async Task A_blank_name_or_a_failed_call_shows_an_error()
    {
        // Only PATCH requests fail, with 403 and a server message, while all other routes keep
        // their defaults.
        var server = TaskServer(line => line.StartsWith("PATCH") ? (HttpStatusCode.Forbidden, """{"message":"Not yours"}""") : null);
        var vm = await Picker(server);
        server.Requests.Clear();

        vm.NewTaskName = "   ";
        await vm.CreateTaskCommand.ExecuteAsync(null);
        Assert.Equal("Please enter a task name.", vm.ErrorMessage);
        // A blank name is rejected before any request is sent.
        Assert.Empty(server.Requests);

        await vm.AssignToMeCommand.ExecuteAsync(vm.UnassignedTasks[0]);
        // The error shows the server's "message" text.
        Assert.Equal("Not yours", vm.ErrorMessage);
    }

    [Fact]
    public async Task Todays_report_shows_totals_and_sessions_or_the_error()
    {
        var report = new TodaySessionViewsModel(ApiServiceTests.Api(new ReplyHandler(HttpStatusCode.OK,
            """{"date":"2026-12-14","totalNetWork":"03:00:00","totalPause":"00:15:00","workCount":2,"pauseCount":1,"sessions":[{"sessionId":4,"startUtc":"2026-12-14T08:00:00Z","endUtc":null,"netWork":"03:00:00","totalPause":"00:15:00"}]}""")));
        await report.LoadAsync();
        Assert.Equal((TimeSpan.FromHours(3), TimeSpan.FromMinutes(15), 2, 1), (report.TotalNetWork, report.TotalPause, report.WorkCount, report.PauseCount));
        var row = report.Sessions.Single();
        // A session with a null endUtc is shown as "running".
        Assert.Equal((4, "running", TimeSpan.FromHours(3)), (row.SessionId, row.End, row.NetWork));

        var failed = new TodaySessionViewsModel(ApiServiceTests.Api(new ReplyHandler(HttpStatusCode.ServiceUnavailable, "")));
        await failed.LoadAsync();
        // A 503 reply with an empty body shows the fixed text for that status.
        Assert.Equal("The server is temporarily unavailable. Please try again shortly.", failed.ErrorMessage);
    }
}
