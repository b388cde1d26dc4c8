/*
 * Tests RustDeskViewModel's allow-ip command with a ReplyHandler. The handler answers the status
 * and rules GETs with fixed JSON and every other request with a success reply. The test checks the
 * guard against a blank address, the request body with a local expiry turned into UTC, the reload
 * of status and rules afterwards, and the status message.
 */
using System.Net;
using WorkSessionTracker.Desktop.ViewModels;

namespace WorkSessionTracker.Desktop.Tests;

public class RustDeskTests
{
    [Fact]
    public async Task Allowing_an_ip_sends_its_expiry_as_UTC_reloads_the_rules_and_says_so()
    {
        var server = new ReplyHandler(line => line switch
        {
            "GET /api/rustdesk/status" => (HttpStatusCode.OK, """{"globalState":"Restricted","activeIpRules":1,"totalRules":1,"checkedAtUtc":"2026-12-14T08:00:00Z"}"""),
            "GET /api/rustdesk/rules" => (HttpStatusCode.OK, """[{"id":7,"ipAddress":"203.0.113.7","accessType":"AllowIp","isEnabled":true,"isActive":true,"createdAtUtc":"2026-12-14T08:00:00Z","updatedAtUtc":"2026-12-14T08:00:00Z"}]"""),
            _ => (HttpStatusCode.OK, """{"success":true,"message":"ok","commandsExecuted":[]}"""),
        });
        // The address holds only spaces, so it counts as blank.
        var vm = new RustDeskViewModel(ApiServiceTests.Api(server)) { AllowIpAddress = "  " };

        await vm.AllowIpCommand.ExecuteAsync(null);
        Assert.Equal(("Please enter an IP address.", true), (vm.StatusMessage, vm.IsError));
        // The guard rejects the input before any request is sent.
        Assert.Empty(server.Requests);

        vm.AllowIpAddress = "203.0.113.7";
        vm.HasExpiry = true;
        vm.ExpiryDate = new DateTime(2030, 1, 2);
        vm.ExpiryTime = "18:00";
        vm.AllowNotes = "VPN";
        await vm.AllowIpCommand.ExecuteAsync(null);

        // The expected expiry converts the same local date and "18:00" to UTC, so the test holds
        // in any time zone.
        var expiry = new DateTime(2030, 1, 2, 18, 0, 0, DateTimeKind.Local).ToUniversalTime();
        // Only an end time was set, so fromUtc is null. toUtc is written with seconds and a
        // trailing Z.
        Assert.Equal(("POST /api/rustdesk/allow-ip", $$"""{"ip":"203.0.113.7","fromUtc":null,"toUtc":"{{expiry:yyyy-MM-ddTHH:mm:ss}}Z","notes":"VPN"}"""),
            server.Requests[0]);
        // After the POST, the status is reloaded first and then the rules.
        Assert.Equal(["GET /api/rustdesk/status", "GET /api/rustdesk/rules"], server.Requests.Skip(1).Select(r => r.Request));
        Assert.Equal(("Restricted", "203.0.113.7"), (vm.GlobalState, vm.Rules.Single().IpAddress));
        Assert.Equal(("IP 203.0.113.7 allowed successfully.", false), (vm.StatusMessage, vm.IsError));
    }
}
