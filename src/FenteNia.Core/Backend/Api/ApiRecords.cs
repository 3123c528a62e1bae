/*
 * Defines the JSON bodies exchanged with three backend endpoints: a server status report sent to
 * /cache, a list of command envelopes read from /commands, and the list of command ids sent to
 * /handled. Each property maps to a snake_case JSON name through JsonPropertyName.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenteNia.Core.Backend.Api;

// ----- /cache -----

internal sealed record CacheRequest(
    [property: JsonPropertyName("address")] string Address,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("players")] int Players,
    [property: JsonPropertyName("max_players")] int MaxPlayers,
    [property: JsonPropertyName("bots")] int? Bots,
    [property: JsonPropertyName("map")] string Map,
    [property: JsonPropertyName("uptime_seconds")] long UptimeSeconds);

internal sealed record CacheResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    /// <summary>
    /// Nullable, so a missing or null "cache_id" leaves this null.
    /// </summary>
    [JsonPropertyName("cache_id")]
    public long? CacheId { get; init; }
}

// ----- /commands -----

internal sealed record CommandsResponse
{
    /// <summary>
    /// The default! initializer means Data stays null if the JSON has no "data" field.
    /// </summary>
    [JsonPropertyName("data")]
    public IReadOnlyList<CommandEnvelope> Data { get; init; } = default!;
}

internal sealed record CommandEnvelope
{
    [JsonPropertyName("id")]
    public long Id { get; init; }

    [JsonPropertyName("type")]
    public string Type { get; init; } = default!;

    /// <summary>
    /// Kept as a raw JsonElement, so the payload is not bound to a fixed type here.
    /// </summary>
    [JsonPropertyName("payload")]
    public JsonElement Payload { get; init; }

    [JsonPropertyName("platform")]
    public string Platform { get; init; } = default!;

    /// <summary>
    /// Nullable, so a missing or null "chat_id" leaves this null.
    /// </summary>
    [JsonPropertyName("chat_id")]
    public long? ChatId { get; init; }

    [JsonPropertyName("chat_name")]
    public string? ChatName { get; init; }

    [JsonPropertyName("user_name")]
    public string? UserName { get; init; }
}

// ----- /handled -----

internal sealed record HandledRequest(
    [property: JsonPropertyName("command_ids")] IReadOnlyList<long> CommandIds);

internal sealed record HandledResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = default!;
}
