namespace WorkSessionTracker.Desktop.Services;

/// <summary>
/// Outcome of a call that returns no data. StatusCode is the HTTP status of a failed reply, or 0
/// when no usable reply came (no connection, time-out, empty body).
/// </summary>
public class ApiResult
{
    public bool IsSuccess { get; protected init; }
    public string? Error { get; protected init; }
    public int StatusCode { get; protected init; }

    public static ApiResult Ok() => new() { IsSuccess = true };

    public static ApiResult Fail(string error, int statusCode) =>
        new() { IsSuccess = false, Error = error, StatusCode = statusCode };
}

/// <summary>
/// Outcome of a call that returns data; Data is set only on success.
/// </summary>
public class ApiResult<T> : ApiResult
{
    public T? Data { get; private init; }

    public static ApiResult<T> Ok(T data) => new() { IsSuccess = true, Data = data };

    public static new ApiResult<T> Fail(string error, int statusCode) =>
        new() { IsSuccess = false, Error = error, StatusCode = statusCode };
}
