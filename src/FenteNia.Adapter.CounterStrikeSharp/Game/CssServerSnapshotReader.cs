/*
 * Builds game snapshots from ICssServerApi. Read asks for max players, then scans slots 0 to max-1
 * to count players and bots and, if asked, build a player list, and finally reads hostname, map
 * and port. Each field goes through a catch-all wrapper, so a failing source nulls only that
 * field. ReadServer takes the same path without building the list, while ReadStatus includes it.
 * Connected time for human players comes from the shared CssConnectionTimes.
 */
using FenteNia.Core.Config;
using FenteNia.Core.Runtime.Game;

namespace FenteNia.Adapter.CounterStrikeSharp.Game;

/// <summary>
/// Native API без знания CounterStrikeSharp, чтобы тесты подменяли его in-process (без живого сервера).
/// </summary>
internal interface ICssServerApi
{
    string? GetHostname();

    int? GetHostPort();

    string GetMapName();

    int GetMaxPlayers();

    ICssClient? GetClient(int slot);
}

internal interface ICssClient
{
    bool IsInGame { get; }

    bool IsSourceTv { get; }

    bool IsBot { get; }

    string? Name { get; }

    int Team { get; }

    int Kills { get; }

    int Deaths { get; }

    int? UserId { get; }
}

internal sealed class CssServerSnapshotReader : IGameStateReader
{
    private readonly ICssServerApi _api;
    private readonly CssConnectionTimes _connectionTimes;

    public CssServerSnapshotReader(ICssServerApi api, CssConnectionTimes connectionTimes)
    {
        _api = api;
        _connectionTimes = connectionTimes;
    }

    public GameServerSnapshot ReadServer() => Read(withPlayers: false).Server;

    public GameStatusSnapshot ReadStatus() => Read(withPlayers: true);

    private GameStatusSnapshot Read(bool withPlayers)
    {
        var maxPlayers = Read(() =>
        {
            var native = _api.GetMaxPlayers();
            // Zero or negative max players becomes null. That also skips the client scan and
            // leaves the player and bot counts null.
            return native > 0 ? native : (int?)null;
        });
        var (players, bots, list) = maxPlayers is { } slots
            ? ScanClients(slots, withPlayers)
            : (null, null, null);
        var server = new GameServerSnapshot(
            Hostname: Read(() => NullIfBlank(_api.GetHostname())),
            Map: Read(() => NullIfBlank(_api.GetMapName())),
            MaxPlayers: maxPlayers,
            Players: players,
            Bots: bots,
            Port: Read(() => _api.GetHostPort() is { } port && port is > 0 and <= ServerAddress.MaxPort ? port : (int?)null));
        return new GameStatusSnapshot(server, list);
    }

    private (int? Players, int? Bots, List<GamePlayer>? List) ScanClients(int slots, bool withPlayers)
    {
        // A throw from any slot discards the whole scan: players, bots and the list all become
        // null rather than partial counts.
        try
        {
            var players = 0;
            var bots = 0;
            List<GamePlayer>? list = withPlayers ? [] : null;
            for (var slot = 0; slot < slots; slot++)
            {
                var client = _api.GetClient(slot);
                // Skips empty slots, clients not in game and the SourceTV client, while bots still
                // count as players. For example, 4 humans, 2 bots and SourceTV give Players 6 and
                // Bots 2.
                if (client is not { IsInGame: true, IsSourceTv: false }) continue;
                players++;
                var isBot = client.IsBot;
                if (isBot) bots++;
                list?.Add(ReadPlayer(slot, client, isBot));
            }

            return (players, bots, list);
        }
        catch (Exception)
        {
            return (null, null, null); // CCSPlayerController на живом CSS падает навылет вместо null — не даём исключению вырваться
        }
    }

    private GamePlayer ReadPlayer(int slot, ICssClient client, bool isBot)
    {
        // UserId is read once and used both as ClientHandle and as the connected-time key; bots
        // get no connected time.
        var userId = Read(() => client.UserId);
        return new GamePlayer(
            Slot: slot,
            Name: Read(() => client.Name),
            Team: Read<GameTeam?>(() => ToTeam(client.Team)),
            Kills: Read<int?>(() => client.Kills),
            Deaths: Read<int?>(() => client.Deaths),
            ConnectedTime: isBot ? null : _connectionTimes.Get(slot, userId),
            IsBot: isBot,
            ClientHandle: userId);
    }

    /// <summary>
    /// Team numbers 1, 2 and 3 map to Spectator, Terrorist and CounterTerrorist; anything else,
    /// including 0, becomes None.
    /// </summary>
    private static GameTeam ToTeam(int team) => team switch
    {
        1 => GameTeam.Spectator,
        2 => GameTeam.Terrorist,
        3 => GameTeam.CounterTerrorist,
        _ => GameTeam.None,
    };

    /// <summary>
    /// Whitespace-only values become null and others are trimmed, so "  de_dust2 " becomes
    /// "de_dust2".
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Чтение не роняет границу snapshot целиком, а только своё поле — остальное с других источников остаётся.
    /// </summary>
    private static T? Read<T>(Func<T?> read)
    {
        // Returns default on any exception. Callers ask for nullable types, so a failed field
        // reads as null.
        try { return read(); } catch (Exception) { return default; }
    }
}
