using System.Globalization;
using FenteNia.Core.Config;
using FenteNia.Core.Runtime.Game;

namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// Source 2 snapshot reads through <see cref="IS2ServerApi"/>, so this class is pure orchestration
/// of the native wrappers in <c>S2NativeServerApi</c> — unit-testable with a fake surface, no
/// engine and no reflection.
///
/// Server name and port come from the <c>hostname</c> and <c>hostport</c> convars, and every
/// read that fails reports null rather than zero.
/// </summary>
internal sealed class S2ServerSnapshotReader : IGameStateReader
{
    private readonly IS2ServerApi _api;

    public S2ServerSnapshotReader(IS2ServerApi api)
    {
        _api = api;
    }

    /// <summary>
    /// Skips the per-player reads but still scans every slot to count players and bots.
    /// </summary>
    public GameServerSnapshot ReadServer() => Read(withPlayers: false).Server;

    public GameStatusSnapshot ReadStatus() => Read(withPlayers: true);

    private GameStatusSnapshot Read(bool withPlayers)
    {
        var slots = Read(() =>
        {
            var value = _api.GetMaxClients();
            // Zero or a negative value means unknown, and then no slot is scanned.
            return value > 0 ? value : (int?)null;
        });

        // Player count, bot count and rows are null rather than zero when the slot count is
        // unknown.
        var (players, bots, rows) = slots is { } count
            ? ScanClients(count, withPlayers)
            : (null, null, null);

        // Each field is read under its own guard, so one failing import nulls only that field.
        var server = new GameServerSnapshot(
            Read(() => NullIfBlank(_api.GetConVarValue("hostname"))),
            Read(() => NullIfBlank(_api.GetCurrentMap())),
            slots,
            players,
            bots,
            Read(() => ParsePort(_api.GetConVarValue("hostport"))));
        return new GameStatusSnapshot(server, rows);
    }

    private (int? Players, int? Bots, List<GamePlayer>? Rows) ScanClients(int slots, bool withPlayers)
    {
        try
        {
            var players = 0;
            var bots = 0;
            // ReadServer passes false, so rows stay null rather than becoming an empty list.
            List<GamePlayer>? rows = withPlayers ? [] : null;

            for (var slot = 0; slot < slots; slot++)
            {
                // SourceTV holds a slot but counts as neither a player nor a bot.
                if (!_api.IsClientInGame(slot) || _api.IsClientSourceTV(slot))
                {
                    continue;
                }

                players++;
                var isBot = _api.IsFakeClient(slot);
                if (isBot)
                {
                    bots++;
                }
                rows?.Add(ReadPlayer(slot, isBot));
            }
            return (players, bots, rows);
        }
        catch (Exception)
        {
            // Declared contract: null means unavailable, never zero.
            return (null, null, null);
        }
    }

    private GamePlayer ReadPlayer(int slot, bool isBot)
    {
        return new GamePlayer(
            slot,
            Read(() => _api.GetClientName(slot)),
            Read<GameTeam?>(() => ToTeam(_api.GetClientTeam(slot))),
            Read<int?>(() => _api.GetClientKills(slot)),
            Read<int?>(() => _api.GetClientDeaths(slot)),
            Read(() => ToConnectedTime(_api.GetClientTime(slot), isBot)),
            isBot,
            Read(() =>
            {
                var handle = _api.PlayerSlotToEntHandle(slot);
                // -1 means the slot has no entity handle.
                return handle == -1 ? (int?)null : handle;
            }));
    }

    /// <summary>
    /// 1, 2 and 3 map to teams. 0 and any other number map to None.
    /// </summary>
    private static GameTeam ToTeam(int team) => team switch
    {
        1 => GameTeam.Spectator,
        2 => GameTeam.Terrorist,
        3 => GameTeam.CounterTerrorist,
        _ => GameTeam.None,
    };

    /// <summary>Non-finite, negative or out-of-range times are unknown; so is zero for a bot.</summary>
    private static TimeSpan? ToConnectedTime(float seconds, bool isBot)
    {
        // 12.5 gives 12.5 seconds. NaN, -1, or 0 for a bot give null, while a human at exactly 0
        // keeps zero.
        if (!float.IsFinite(seconds) || seconds < 0f || (isBot && seconds <= 0f) || seconds > TimeSpan.MaxValue.TotalSeconds)
        {
            return null;
        }
        return TimeSpan.FromSeconds(seconds);
    }

    private static int? ParsePort(string? value)
    {
        var text = value?.Trim();
        // NumberStyles.None rejects signs and inner separators, and the trim handles outer spaces.
        // " 27015 " gives 27015, but "+27015" and "0" give null.
        if (!int.TryParse(text,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var port) || port <= 0 || port > ServerAddress.MaxPort)
        {
            return null;
        }
        return port;
    }

    /// <summary>Blank <c>hostname</c>/<c>hostport</c> are absent, not empty strings.</summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static T Read<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            // Any exception becomes default, which is null for the nullable types read here.
            return default!;
        }
    }
}
