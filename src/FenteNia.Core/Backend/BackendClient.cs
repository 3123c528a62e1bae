using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using FenteNia.Core.Backend.Api;

namespace FenteNia.Core.Backend;

/// <summary>
/// HTTP client of the backend API: every call returns a <see cref="BackendResult{T}"/>, never throws
/// for a backend or network failure. Only the caller's own cancellation propagates.
/// </summary>
internal sealed class BackendClient : IDisposable
{
    /// <summary>Bound of one request, from sending to the end of the reply body.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    private static readonly BackendJsonContext Json = BackendJsonContext.Default;

    private readonly HttpClient _http;
    private readonly Uri _apiRoot;

    public BackendClient(Uri apiRoot, HttpMessageHandler? handler = null)
    {
        _apiRoot = apiRoot;
        _http = new HttpClient(handler ?? new SocketsHttpHandler(), disposeHandler: handler is null) { Timeout = RequestTimeout };
    }

    public Task<BackendResult<LinkResponse>> LinkAsync(LinkRequest request, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "link", null, Body(request, Json.LinkRequest), Json.LinkResponse, cancellationToken);

    public Task<BackendResult<CacheResponse>> CacheAsync(CacheRequest request, string token, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "cache", token, Body(request, Json.CacheRequest), Json.CacheResponse, cancellationToken);

    public Task<BackendResult<CommandsResponse>> GetCommandsAsync(string token, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, "commands", token, null, Json.CommandsResponse, cancellationToken);

    public Task<BackendResult<HandledResponse>> AckCommandsAsync(IReadOnlyList<long> ids, string token, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "handled", token, Body(new HandledRequest(ids), Json.HandledRequest), Json.HandledResponse, cancellationToken);

    public Task<BackendResult<StatusResponse>> SendStatusAsync(StatusRequest request, string token, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "status", token, Body(request, Json.StatusRequest), Json.StatusResponse, cancellationToken);

    public void Dispose() => _http.Dispose();

    private static StringContent Body<T>(T value, JsonTypeInfo<T> type)
        => new(JsonSerializer.Serialize(value, type), Encoding.UTF8, "application/json");

    private async Task<BackendResult<T>> SendAsync<T>(
        HttpMethod method, string path, string? token, HttpContent? content, JsonTypeInfo<T> replyType, CancellationToken cancellationToken)
        where T : class
    {
        using var request = new HttpRequestMessage(method, new Uri(_apiRoot, path)) { Content = content };
        if (token is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            var status = (int)response.StatusCode;

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    return JsonSerializer.Deserialize(body, replyType) is { } value
                        ? BackendResult<T>.Ok(value, status)
                        : BackendResult<T>.Failure(BackendOutcome.InvalidResponse, status, "empty reply");
                }
                catch (JsonException)
                {
                    return BackendResult<T>.Failure(BackendOutcome.InvalidResponse, status, "reply is not valid JSON");
                }
            }

            var outcome = response.StatusCode switch
            {
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => BackendOutcome.Invalid,
                HttpStatusCode.Unauthorized => BackendOutcome.Unauthorized,
                HttpStatusCode.Forbidden => BackendOutcome.Forbidden,
                HttpStatusCode.TooManyRequests => BackendOutcome.RateLimited,
                _ when status >= 500 => BackendOutcome.ServerError,
                _ => BackendOutcome.Rejected,
            };
            return BackendResult<T>.Failure(outcome, status, ErrorOf(body),
                outcome == BackendOutcome.RateLimited ? RetryAfter(response.Headers.RetryAfter) : null);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return BackendResult<T>.Failure(BackendOutcome.Timeout, null, $"no reply within {RequestTimeout.TotalSeconds:0} s");
        }
        catch (HttpRequestException exception) when (exception.HttpRequestError is HttpRequestError.ConnectionError
                                                      or HttpRequestError.NameResolutionError
                                                      or HttpRequestError.SecureConnectionError)
        {
            return BackendResult<T>.Failure(BackendOutcome.Unreachable, null, exception.Message);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException)
        {
            // The connection was open and broke during the exchange.
            return BackendResult<T>.Failure(BackendOutcome.ConnectionLost, null, exception.Message);
        }
    }

    /// <summary>The <c>error</c> string of a JSON error body, if there is one.</summary>
    private static string? ErrorOf(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("error", out var error)
                   && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static TimeSpan? RetryAfter(RetryConditionHeaderValue? header)
        => header?.Delta ?? (header?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
}
