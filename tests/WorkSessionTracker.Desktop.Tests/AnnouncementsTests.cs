using System.Net;
using WorkSessionTracker.Desktop.Models;
using WorkSessionTracker.Desktop.Services;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Tests;

public class AnnouncementsTests
{
    /// <summary>
    /// The fallback reply answers both the create and the mark-all-read posts.
    /// </summary>
    private static ReplyHandler AnnouncementServer() => new(line => line switch
    {
        "GET /api/announcements" => (HttpStatusCode.OK, """[{"id":1,"senderId":"u1","senderName":"Ann","title":"Release","message":"Friday","sentAt":"2026-12-14T08:00:00Z","isRead":false}]"""),
        "GET /api/announcements/unread-count" => (HttpStatusCode.OK, """{"count":3}"""),
        _ => (HttpStatusCode.OK, """{"id":2,"senderId":"u1","senderName":"Ann","title":"t","message":"m","sentAt":"2026-12-14T08:00:00Z","isRead":false}"""),
    });

    private static AnnouncementsViewModel Announcements(ReplyHandler server, params string[] roles) =>
        new(ApiServiceTests.Api(server), new UserSessionService { Roles = [.. roles] }, new SignalRService());

    [Fact]
    public async Task Loads_the_list_and_unread_count_and_marks_all_read()
    {
        var server = AnnouncementServer();
        var vm = Announcements(server);

        await vm.LoadAsync();
        Assert.Equal(("Release", 3), (vm.Announcements.Single().Title, vm.UnreadCount));

        // Requests are cleared so that only the mark-all-read and the reload are checked, in
        // order.
        server.Requests.Clear();
        await vm.MarkAllReadCommand.ExecuteAsync(null);
        Assert.Equal(["POST /api/announcements/mark-all-read", "GET /api/announcements", "GET /api/announcements/unread-count"],
            server.Requests.Select(r => r.Request));
    }

    [Fact]
    public async Task Only_admins_create_and_a_blank_title_or_message_sends_nothing()
    {
        // Other roles cannot create. Lower-case "superadmin" shows that the role match ignores
        // case.
        Assert.False(Announcements(AnnouncementServer(), "Developer", "RustDeskAdmin").CanCreate);
        Assert.True(Announcements(AnnouncementServer(), "superadmin").CanCreate);

        var server = AnnouncementServer();
        var vm = Announcements(server, "Admin");
        vm.NewTitle = "Release";
        vm.NewMessage = "  ";
        // A whitespace-only message counts as blank, so nothing is sent.
        await vm.CreateCommand.ExecuteAsync(null);
        Assert.Equal("Please enter a title and a message.", vm.ErrorMessage);
        Assert.Empty(server.Requests);

        vm.NewMessage = " Friday ";
        await vm.CreateCommand.ExecuteAsync(null);
        // The exact JSON shows that both fields are trimmed and sent with camelCase names, title
        // first.
        Assert.Equal(("POST /api/announcements", """{"title":"Release","message":"Friday"}"""), server.Requests[0]);
        Assert.Equal(("", "", ""), (vm.NewTitle, vm.NewMessage, vm.ErrorMessage));
        // The unread count of 3 comes from the reload after the create.
        Assert.Equal(3, vm.UnreadCount);
    }

    [Fact]
    public void Call_room_names_read_as_words()
    {
        // Hyphens and underscores become spaces, and the first letter is raised.
        Assert.Equal("Team sync room", ActiveCallRoomEntry.ToDisplayName("team-sync_room"));
        // Nothing else changes: the rest keeps its case.
        Assert.Equal("QA Review", ActiveCallRoomEntry.ToDisplayName("qA_Review"));
    }
}
