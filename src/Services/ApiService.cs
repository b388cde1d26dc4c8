/*
 * Wraps the desktop client's calls to a backend REST API in typed async methods that share one
 * injected HttpClient. Nearly all public methods pass a request-creating lambda to one of two
 * private SendAsync overloads. Those overloads run the request inside a try block and read a JSON
 * body into the result type on success. They turn non-success statuses, connection failures and
 * timeouts into failed ApiResult values instead of exceptions. BuildErrorMessage supplies the
 * failure text, preferring what the server wrote and falling back to a message per status code.
 * GetDailySummaryAsync and DownloadAttachmentAsync post-process responses themselves, and the
 * class holds no state besides the client.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using WorkSessionTracker.Desktop.Models;

namespace WorkSessionTracker.Desktop.Services;

public class ApiService
{
    /// <summary>
    /// The only field. Every URL below is relative, so it resolves against the client's
    /// BaseAddress. This class sets no request headers of its own, so anything such as
    /// authorization must already be configured on the client passed in.
    /// </summary>
    private readonly HttpClient _httpClient;

    public ApiService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    // ── Auth ────────────────────────────────────────────────────

    public Task<ApiResult<LoginResponse>> LoginAsync(string email, string password)
    {
        // PostAsJsonAsync uses web serializer defaults, so the anonymous object's property names
        // go out as the JSON keys email and password. The call is wrapped in a lambda so it only
        // starts inside SendAsync's try block, where a connection failure becomes a failed result.
        return SendAsync<LoginResponse>(() =>
            _httpClient.PostAsJsonAsync("api/auth/login", new { email, password }));
    }

    public Task<ApiResult<CheckActiveSessionResponse>> CheckActiveSessionAsync(string email)
    {
        return SendAsync<CheckActiveSessionResponse>(() =>
            _httpClient.PostAsJsonAsync("api/session/check-active", new { email }));
    }

    public Task<ApiResult<JoinSecondaryDeviceResponse>> JoinSecondaryDeviceAsync(string email, string deviceId, string deviceName)
    {
        return SendAsync<JoinSecondaryDeviceResponse>(() =>
            _httpClient.PostAsJsonAsync("api/session/join-secondary", new { email, deviceId, deviceName }));
    }

    public Task<ApiResult<SessionResponse>> StartSessionAsync(string deviceId, string deviceName)
    {
        return SendAsync<SessionResponse>(() =>
            _httpClient.PostAsJsonAsync("api/session/start-session", new { deviceId, deviceName }));
    }

    // ── Work Period ─────────────────────────────────────────────

    public Task<ApiResult<int>> StartWorkAsync(int sessionId, string? feature = null)
    {
        // The reply body is read as a bare JSON number. Because int is a value type, the
        // empty-response null check in SendAsync does not apply to this call.
        return SendAsync<int>(() =>
            _httpClient.PostAsJsonAsync("api/session/start-work", new { sessionId, feature }));
    }

    public Task<ApiResult<int>> PauseWorkAsync(int workPeriodId, string? note = null, DateTime? pausedAtUtc = null)
    {
        // When note or pausedAtUtc is left null, the keys are still sent with JSON null values,
        // since the web defaults keep null properties.
        return SendAsync<int>(() =>
            _httpClient.PostAsJsonAsync("api/session/pause", new { workPeriodId, note, pausedAtUtc }));
    }

    public Task<ApiResult> ResumeWorkAsync(int workPauseId)
    {
        // Uses the untyped SendAsync overload, where only the status code matters and any success
        // body is ignored.
        return SendAsync(() =>
            _httpClient.PostAsJsonAsync("api/session/resume", new { workPauseId }));
    }

    public Task<ApiResult> EndWorkAsync(int workPeriodId, string? note = null)
    {
        return SendAsync(() =>
            _httpClient.PostAsJsonAsync("api/session/end-work", new { workPeriodId, note }));
    }

    public Task<ApiResult> EndSessionAsync(int sessionId)
    {
        return SendAsync(() =>
            _httpClient.PostAsJsonAsync("api/session/end-session", new { sessionId }));
    }

    public Task<ApiResult> LogoutAsync(int sessionId)
    {
        // Unlike the other session calls, this is an HTTP DELETE carrying the session id in the
        // query string, so there is no request body.
        return SendAsync(() =>
            _httpClient.DeleteAsync($"api/auth/logout?sessionId={sessionId}"));
    }

    // ── Daily Summary / Report ──────────────────────────────────

    public async Task<ApiResult<List<DailySummarySession>>> GetDailySummaryAsync(DateTime? date = null)
    {
        // The offset in force on the requested day (today when none is given), daylight saving
        // included, so the server's day window matches the local day. For example, UTC+05:30
        // sends 330 and Berlin in July sends 120.
        int offsetMinutes = (int)TimeZoneInfo.Local.GetUtcOffset(date ?? DateTime.Now).TotalMinutes;
        string url = $"api/session/daily-summary?offsetMinutes={offsetMinutes}";
        // The date parameter is added only when a date was given. It is formatted from the local
        // value as yyyy-MM-dd, so any time of day reduces to its calendar date; without it only
        // the offset is sent.
        if (date.HasValue)
            url += $"&date={date.Value:yyyy-MM-dd}";

        // The response arrives wrapped. It is first read as DailySummaryResponse, whose Data
        // member stays a raw JsonElement so its shape can be checked before the real
        // deserialization below.
        ApiResult<DailySummaryResponse> wrapper = await SendAsync<DailySummaryResponse>(() => _httpClient.GetAsync(url));
        // A failed wrapper call is re-issued as a failure of the list type, keeping the same
        // message and status code.
        if (!wrapper.IsSuccess)
            return ApiResult<List<DailySummarySession>>.Fail(wrapper.Error!, wrapper.StatusCode);

        // SendAsync returns success only with non-null data for reference types, so the wrapper is
        // present whenever this line is reached.
        JsonElement data = wrapper.Data!.Data;
        List<DailySummarySession> sessions = new();

        // An array becomes the list directly and a single object becomes a one-element list. Any
        // other kind, such as null, leaves the list empty and still returns success.
        if (data.ValueKind == JsonValueKind.Array)
        {
            sessions = JsonSerializer.Deserialize<List<DailySummarySession>>(data) ?? new();
        }
        else if (data.ValueKind == JsonValueKind.Object)
        {
            DailySummarySession? one = JsonSerializer.Deserialize<DailySummarySession>(data);
            if (one is not null) sessions.Add(one);
        }

        return ApiResult<List<DailySummarySession>>.Ok(sessions);
    }

    public async Task<ApiResult<DailyReportResponse>> GetDailyReportAsync(DateTime? date = null)
    {
        // BaseUtcOffset is the zone's standard offset without daylight saving. Berlin therefore
        // sends 60 here in July, while GetDailySummaryAsync sends 120 for the same day; UTC+05:30
        // sends 330 in both.
        int offsetMinutes = (int)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes;
        string url = $"api/session/daily-report?offsetMinutes={offsetMinutes}";
        if (date.HasValue)
            url += $"&date={date.Value:yyyy-MM-dd}";

        // The server's JSON maps straight to DailyReportResponse with no reshaping, unlike the
        // summary call above.
        return await SendAsync<DailyReportResponse>(() => _httpClient.GetAsync(url));
    }

    public Task<ApiResult<SessionStatusResponse>> GetSessionStatusAsync()
    {
        return SendAsync<SessionStatusResponse>(() =>
            _httpClient.GetAsync("api/session/status"));
    }

    // ── Announcements ───────────────────────────────────────────

    public Task<ApiResult<List<AnnouncementDto>>> GetAnnouncementsAsync()
    {
        return SendAsync<List<AnnouncementDto>>(() =>
            _httpClient.GetAsync("api/announcements"));
    }

    public Task<ApiResult<UnreadCountDto>> GetUnreadAnnouncementCountAsync()
    {
        return SendAsync<UnreadCountDto>(() =>
            _httpClient.GetAsync("api/announcements/unread-count"));
    }

    public Task<ApiResult<AnnouncementDto>> CreateAnnouncementAsync(string title, string message)
    {
        return SendAsync<AnnouncementDto>(() =>
            _httpClient.PostAsJsonAsync("api/announcements", new { title, message }));
    }

    public Task<ApiResult> MarkAllAnnouncementsReadAsync()
    {
        return SendAsync(() =>
            _httpClient.PostAsJsonAsync("api/announcements/mark-all-read", new { }));
    }

    public Task<ApiResult> SendActivitySnapshotsAsync(ActivitySnapshotBatchDto batch)
    {
        return SendAsync(() =>
            _httpClient.PostAsJsonAsync("api/activity/snapshots", batch));
    }

    // ── Task Management ─────────────────────────────────────────

    public Task<ApiResult<List<TaskItemModel>>> GetMyTasksAsync(string? status = null)
    {
        string url = "api/tasks/mine";
        // status is appended to the query as given, and only when it has non-whitespace text.
        // Null, empty or blank requests the unfiltered list; the unassigned call below follows the
        // same rule.
        if (!string.IsNullOrWhiteSpace(status))
            url += $"?status={status}";
        return SendAsync<List<TaskItemModel>>(() => _httpClient.GetAsync(url));
    }

    public Task<ApiResult<List<TaskItemModel>>> GetUnassignedTasksAsync(string? status = null)
    {
        string url = "api/tasks/unassigned";
        if (!string.IsNullOrWhiteSpace(status))
            url += $"?status={status}";
        return SendAsync<List<TaskItemModel>>(() => _httpClient.GetAsync(url));
    }

    public Task<ApiResult> AssignTaskToMeAsync(int taskId, string userId)
    {
        // The user id travels in the JSON body of a PATCH request, and only the status code is
        // checked.
        return SendAsync(() =>
            _httpClient.PatchAsJsonAsync($"api/tasks/{taskId}/assign", new { userId }));
    }

    public Task<ApiResult<TaskItemModel>> CreateTaskAsync(string name, string? description, string? priority,
        int? parentTaskId = null, string? attachmentPath = null)
    {
        // The multipart body is built inside the lambda, so the file is read only when SendAsync
        // invokes it. SendAsync catches only HttpRequestException and TaskCanceledException, so
        // exceptions of other types raised while building the body, such as I/O errors, are not
        // turned into results.
        return SendAsync<TaskItemModel>(() =>
        {
            var content = new MultipartFormDataContent();
            // name is always sent. The optional fields below are added only when they carry
            // non-whitespace text or a value, so the server sees them absent rather than empty.
            content.Add(new StringContent(name), "name");
            if (!string.IsNullOrWhiteSpace(description))
                content.Add(new StringContent(description), "description");
            if (!string.IsNullOrWhiteSpace(priority))
                content.Add(new StringContent(priority), "priority");
            if (parentTaskId.HasValue)
                content.Add(new StringContent(parentTaskId.Value.ToString()), "parentTaskId");

            // An attachment path that is blank or points at no existing file is skipped silently,
            // and the task is created without an attachment.
            if (!string.IsNullOrWhiteSpace(attachmentPath) && File.Exists(attachmentPath))
            {
                // The whole file is loaded into memory and sent as one part. Its media type comes
                // from the extension, and the part carries only the file name: C:\docs\plan.pdf is
                // sent as plan.pdf with application/pdf.
                byte[] bytes = File.ReadAllBytes(attachmentPath);
                var fileContent = new ByteArrayContent(bytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(attachmentPath));
                content.Add(fileContent, "attachment", Path.GetFileName(attachmentPath));
            }

            return _httpClient.PostAsync("api/tasks", content);
        });
    }

    /// <summary>
    /// Bypasses SendAsync because a successful body here is raw file bytes, not JSON. It repeats
    /// the same error mapping, with status 0 and shorter messages for connection failures and
    /// timeouts.
    /// </summary>
    public async Task<ApiResult<byte[]>> DownloadAttachmentAsync(int taskId)
    {
        try
        {
            HttpResponseMessage response = await _httpClient.GetAsync($"api/tasks/{taskId}/attachment");
            if (response.IsSuccessStatusCode)
                return ApiResult<byte[]>.Ok(await response.Content.ReadAsByteArrayAsync());
            string error = await BuildErrorMessage(response);
            return ApiResult<byte[]>.Fail(error, (int)response.StatusCode);
        }
        catch (HttpRequestException) { return ApiResult<byte[]>.Fail("Unable to connect to the server.", 0); }
        catch (TaskCanceledException) { return ApiResult<byte[]>.Fail("The request timed out.", 0); }
    }

    private static string GetMimeType(string path)
    {
        // Lower-casing makes the match case-insensitive, so Scan.JPG maps to image/jpeg. A missing
        // or unlisted extension, such as .txt, falls to application/octet-stream.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        return ext switch
        {
            ".pdf" => "application/pdf",
            ".doc" => "application/msword",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
    }

    public Task<ApiResult> UpdateTaskStatusAsync(int taskId, string status)
    {
        return SendAsync(() =>
            _httpClient.PatchAsJsonAsync($"api/tasks/{taskId}/status", new { status }));
    }

    public Task<ApiResult<SwitchTaskResponse>> SwitchTaskAsync(int sessionId, string? feature)
    {
        // The reply is read into SwitchTaskResponse, the same type ResumeTaskAsync returns.
        return SendAsync<SwitchTaskResponse>(() =>
            _httpClient.PostAsJsonAsync("api/session/switch-task", new { sessionId, feature }));
    }

    public Task<ApiResult> SuspendCurrentTaskAsync(int sessionId)
    {
        return SendAsync(() =>
            _httpClient.PostAsJsonAsync("api/session/suspend-current", new { sessionId }));
    }

    public Task<ApiResult<SwitchTaskResponse>> ResumeTaskAsync(int sessionId, int workTaskId)
    {
        return SendAsync<SwitchTaskResponse>(() =>
            _httpClient.PostAsJsonAsync("api/session/resume-task", new { sessionId, workTaskId }));
    }

    public Task<ApiResult<List<PendingTaskResponse>>> GetPendingTasksAsync()
    {
        return SendAsync<List<PendingTaskResponse>>(() =>
            _httpClient.GetAsync("api/session/pending-tasks"));
    }

    public Task<ApiResult<PauseReviewResponse>> SubmitPauseReviewAsync(int pausePeriodId, string reason)
    {
        return SendAsync<PauseReviewResponse>(() =>
            _httpClient.PostAsJsonAsync("api/session/pause-review", new { pausePeriodId, reason }));
    }

    public Task<ApiResult<List<ActiveUserResponse>>> GetActiveUsersAsync()
    {
        return SendAsync<List<ActiveUserResponse>>(() =>
            _httpClient.GetAsync("api/session/active-users"));
    }

    // ── Shared HTTP error handler ───────────────────────────────

    private async Task<ApiResult<T>> SendAsync<T>(Func<Task<HttpResponseMessage>> request)
    {
        // The request delegate is invoked inside try, so exceptions from sending, whether before
        // or after its first await, become failed results. Only HttpRequestException and
        // TaskCanceledException are handled; any other exception, including a JSON parse error
        // from the body read below, reaches the caller.
        try
        {
            HttpResponseMessage response = await request();
            if (response.IsSuccessStatusCode)
            {
                // ReadFromJsonAsync applies web defaults, which match property names
                // case-insensitively.
                T? data = await response.Content.ReadFromJsonAsync<T>();
                // A body that is the JSON literal null yields null for reference types and is
                // reported as a failure with status 0, the same code used for transport errors.
                if (data is null)
                    return ApiResult<T>.Fail("The server returned an empty response.", 0);
                return ApiResult<T>.Ok(data);
            }
            // A non-success status keeps its numeric code. For example, 409 gives StatusCode 409
            // with the server's text or the generic conflict message.
            string error = await BuildErrorMessage(response);
            return ApiResult<T>.Fail(error, (int)response.StatusCode);
        }
        catch (HttpRequestException)
        {
            return ApiResult<T>.Fail("Unable to connect to the server. Please check your network.", 0);
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its own timeout as TaskCanceledException. None of these methods
            // passes a cancellation token, so the timeout is the usual source here.
            return ApiResult<T>.Fail("The request timed out. Please try again.", 0);
        }
    }

    /// <summary>
    /// Same flow as the typed overload, for calls whose success carries no data; the response body
    /// is not read on success.
    /// </summary>
    private async Task<ApiResult> SendAsync(Func<Task<HttpResponseMessage>> request)
    {
        try
        {
            HttpResponseMessage response = await request();
            if (response.IsSuccessStatusCode)
                return ApiResult.Ok();
            string error = await BuildErrorMessage(response);
            return ApiResult.Fail(error, (int)response.StatusCode);
        }
        catch (HttpRequestException)
        {
            return ApiResult.Fail("Unable to connect to the server. Please check your network.", 0);
        }
        catch (TaskCanceledException)
        {
            return ApiResult.Fail("The request timed out. Please try again.", 0);
        }
    }

    /// <summary>
    /// Extracts a user-friendly error message from the response body or falls back to
    /// a generic message based on the HTTP status code.
    /// </summary>
    private static async Task<string> BuildErrorMessage(HttpResponseMessage response)
    {
        try
        {
            // Any exception while reading or parsing here lands in the outer catch, which drops
            // through to the status-code messages.
            string body = await response.Content.ReadAsStringAsync();
            if (!string.IsNullOrWhiteSpace(body))
            {
                // If the body is a JSON quoted string (common for wrapped ok/fail responses),
                // unwrap it.
                if (body.StartsWith('"') && body.EndsWith('"') && body.Length > 2)
                {
                    // Only the surrounding quotes are removed, so a quoted Session already active
                    // is shown without its quotes. A body of just two quote characters has length
                    // 2 and is kept unchanged.
                    body = body.Substring(1, body.Length - 2);
                }
                // If the body is a JSON object with a "message" property, extract it.
                else if (body.StartsWith('{'))
                {
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(body);
                        // Only a top-level message property is used. If it holds a number,
                        // GetString throws, the inner catch swallows it and the raw JSON text is
                        // kept; a JSON null also leaves the raw text.
                        if (doc.RootElement.TryGetProperty("message", out JsonElement msgProp))
                            body = msgProp.GetString() ?? body;
                    }
                    catch { /* not valid JSON, use as-is */ }
                }

                // Truncate excessively long raw bodies for display
                if (body.Length > 200)
                    body = body[..200] + "…";

                // Long bodies are cut: a 250-character body returns its first 200 characters plus
                // an ellipsis, 201 in all.
                return body;
            }
        }
        catch { /* body unreadable, fall through */ }

        // Reached for an empty or whitespace body or one that could not be read. Unlisted statuses
        // such as 429 give Something went wrong (HTTP 429), and every 401 gets the credentials
        // text, not only a login 401.
        return response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Invalid credentials. Please check your email and password.",
            HttpStatusCode.Forbidden => "You don't have permission to perform this action.",
            HttpStatusCode.NotFound => "The requested resource was not found.",
            HttpStatusCode.BadRequest => "The request was invalid. Please check your input.",
            HttpStatusCode.Conflict => "A conflicting operation is already in progress.",
            HttpStatusCode.InternalServerError => "A server error occurred. Please try again later.",
            HttpStatusCode.ServiceUnavailable => "The server is temporarily unavailable. Please try again shortly.",
            _ => $"Something went wrong (HTTP {(int)response.StatusCode}).",
        };
    }

    // ── RustDesk ──────────────────────────────────────────────

    public Task<ApiResult<RustDeskOperationResult>> RustDeskOpenAsync(string? notes = null)
    {
        return SendAsync<RustDeskOperationResult>(() =>
            _httpClient.PostAsJsonAsync("api/rustdesk/open", new { notes }));
    }

    public Task<ApiResult<RustDeskOperationResult>> RustDeskCloseAsync(string? notes = null)
    {
        return SendAsync<RustDeskOperationResult>(() =>
            _httpClient.PostAsJsonAsync("api/rustdesk/close", new { notes }));
    }

    public Task<ApiResult<RustDeskOperationResult>> RustDeskAllowIpAsync(string ip, DateTime? fromUtc, DateTime? toUtc, string? notes)
    {
        // fromUtc and toUtc are sent as given; a missing bound goes out as JSON null.
        return SendAsync<RustDeskOperationResult>(() =>
            _httpClient.PostAsJsonAsync("api/rustdesk/allow-ip", new { ip, fromUtc, toUtc, notes }));
    }

    public Task<ApiResult<RustDeskOperationResult>> RustDeskRevokeIpAsync(string ip)
    {
        return SendAsync<RustDeskOperationResult>(() =>
            _httpClient.PostAsJsonAsync("api/rustdesk/revoke-ip", new { ip }));
    }

    public Task<ApiResult<RustDeskStatusResult>> RustDeskGetStatusAsync()
    {
        return SendAsync<RustDeskStatusResult>(() =>
            _httpClient.GetAsync("api/rustdesk/status"));
    }

    public Task<ApiResult<List<RustDeskRuleResult>>> RustDeskGetRulesAsync()
    {
        return SendAsync<List<RustDeskRuleResult>>(() =>
            _httpClient.GetAsync("api/rustdesk/rules"));
    }

    // ── Chat ────────────────────────────────────────────────────

    public Task<ApiResult<List<ChatUserDto>>> GetChatUsersAsync()
    {
        return SendAsync<List<ChatUserDto>>(() =>
            _httpClient.GetAsync("api/chat/users"));
    }

    public Task<ApiResult<DirectRoomResult>> GetOrCreateDirectRoomAsync(string otherUserId)
    {
        return SendAsync<DirectRoomResult>(() =>
            _httpClient.PostAsJsonAsync("api/chat/rooms/direct", new { otherUserId }));
    }

    public Task<ApiResult<GroupRoomResult>> GetOrCreateAllTeamRoomAsync(List<string> memberIds)
    {
        // The name and description are fixed in the body, so each call sends the same values and
        // only memberIds varies.
        return SendAsync<GroupRoomResult>(() =>
            _httpClient.PostAsJsonAsync("api/chat/rooms", new
            {
                name = "All Team",
                description = "Broadcast channel for everyone",
                memberIds
            }));
    }

    public Task<ApiResult<List<ChatMessageDto>>> GetRoomMessagesAsync(int roomId, int limit = 50)
    {
        // limit defaults to 50 and goes into the query string unchanged.
        return SendAsync<List<ChatMessageDto>>(() =>
            _httpClient.GetAsync($"api/chat/rooms/{roomId}/messages?limit={limit}"));
    }

    public Task<ApiResult<List<ChatRoomDto>>> GetChatRoomsAsync()
    {
        return SendAsync<List<ChatRoomDto>>(() =>
            _httpClient.GetAsync("api/chat/rooms"));
    }

    // ── LiveKit ──────────────────────────────────────────────────

    public Task<ApiResult<LiveKitTokenResponse>> GetLiveKitTokenAsync(string roomName)
    {
        return SendAsync<LiveKitTokenResponse>(() =>
            _httpClient.PostAsJsonAsync("api/livekit/token", new { roomName }));
    }

    public Task<ApiResult<CreateMeetingResponse>> CreateMeetingAsync(string title, int expiresInHours = 24)
    {
        // expiresInHours defaults to 24 when the caller omits it.
        return SendAsync<CreateMeetingResponse>(() =>
            _httpClient.PostAsJsonAsync("api/livekit/meetings", new { title, expiresInHours }));
    }

    public Task<ApiResult<MeetingInfoResponse>> GetMeetingAsync(string code)
    {
        return SendAsync<MeetingInfoResponse>(() =>
            _httpClient.GetAsync($"api/livekit/meetings/{code}"));
    }

    public Task<ApiResult<object>> EndMeetingAsync(string code)
    {
        // Read as object, so any non-null JSON body counts as success and reaches the caller as an
        // untyped value, a JsonElement under System.Text.Json.
        return SendAsync<object>(() =>
            _httpClient.DeleteAsync($"api/livekit/meetings/{code}"));
    }
}
