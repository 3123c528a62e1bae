/*
 * Records here define the JSON bodies exchanged with the backend: a status report answered by a
 * success flag, and a link request whose response may carry a token, server id, linked chats or an
 * error, while BackendOutcome names the category of a call's result.
 */
using System.Text.Json.Serialization;

namespace FenteNia.Core.Backend.Api;

/// <summary>
/// The Never condition on players_list overrides any global ignore-null or ignore-default setting,
/// so the key is written even when the value is null.
/// </summary>
internal sealed record StatusRequest(
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("chat_id")] long ChatId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("players")] int Players,
    [property: JsonPropertyName("max_players")] int MaxPlayers,
    [property: JsonPropertyName("bots")] int Bots,
    [property: JsonPropertyName("map")] string Map,
    [property: JsonPropertyName("players_list")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string PlayersList);

internal sealed record StatusResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }
}

internal sealed record LinkRequest(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("ip")] string Ip,
    [property: JsonPropertyName("port")] int Port,
    [property: JsonPropertyName("hostname")] string Hostname)
{
    /// <summary>
    /// The token is left out of this text, so logging the request does not print it.
    /// </summary>
    public override string ToString() =>
        $"LinkRequest {{ Ip = {Ip}, Port = {Port}, Hostname = {Hostname} }}";
}

internal sealed record LinkResponse
{
    [JsonPropertyName("success")]
    public bool Success { get; init; }

    /// <summary>
    /// These members are nullable, so a response that omits any of these keys deserializes with
    /// that member null.
    /// </summary>
    [JsonPropertyName("token")]
    public string? Token { get; init; }

    [JsonPropertyName("server_id")]
    public long? ServerId { get; init; }

    [JsonPropertyName("chats")]
    public IReadOnlyList<LinkedChat>? Chats { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// The text shows only the chat count, not the chats themselves, and leaves the token out.
    /// </summary>
    public override string ToString() =>
        $"LinkResponse {{ Success = {Success}, ServerId = {ServerId}, Chats = {Chats?.Count ?? 0}, Error = {Error} }}";
}

internal sealed record LinkedChat(
    [property: JsonPropertyName("chat_id")] long ChatId,
    [property: JsonPropertyName("alias")] string Alias,
    [property: JsonPropertyName("chat_name")] string ChatName,
    [property: JsonPropertyName("platform")] string Platform);

internal enum BackendOutcome
{
    Ok,
    Unauthorized,
    Forbidden,
    Invalid,
    RateLimited,
    Rejected,
    ServerError,
    Unreachable,
    Timeout,
    ConnectionLost,
    InvalidResponse
}
