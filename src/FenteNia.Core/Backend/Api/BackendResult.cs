namespace FenteNia.Core.Backend.Api;

/// <summary>
/// Result of a single backend API call: the outcome, the HTTP status and
/// any optional response body the server returned.
/// <para>
/// Generic on the response payload type so callers don't have to
/// re-declare a single-use wrapper record per endpoint.
/// </para>
/// </summary>
internal sealed record BackendResult<T>(
    BackendOutcome Outcome,
    T? Value,
    int? StatusCode,
    string? Error,
    TimeSpan? RetryAfter = null)
    where T : class
{
    /// <summary>
    /// Success carries no error or retry delay; Describe prints just e.g. HTTP 200.
    /// </summary>
    public static BackendResult<T> Ok(T value, int statusCode)
        => new(BackendOutcome.Ok, value, statusCode, null);

    /// <summary>
    /// Value is always null. Without a status code, Describe falls back to the error, then the
    /// outcome name.
    /// </summary>
    public static BackendResult<T> Failure(
        BackendOutcome outcome,
        int? statusCode,
        string? error,
        TimeSpan? retryAfter = null)
        => new(outcome, null, statusCode, error, retryAfter);

    /// <summary>
    /// One-line human-readable description of the result, used in log lines.
    /// E.g. <c>HTTP 401: invalid_api_key</c>.
    /// </summary>
    public string Describe()
        => StatusCode is { } c
            ? $"HTTP {c}{(string.IsNullOrEmpty(Error) ? string.Empty : ": " + Error)}"
            : (Error ?? Outcome.ToString());
}
