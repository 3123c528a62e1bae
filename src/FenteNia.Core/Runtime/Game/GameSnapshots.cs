namespace FenteNia.Core.Runtime.Game;

/// <summary>Server state; every value is null when the runtime could not read it.</summary>
public sealed record GameServerSnapshot(
    string? Hostname,
    string? Map,
    int? MaxPlayers,
    int? Players,
    int? Bots,
    int? Port);

/// <summary>Server state with the player rows; Players is null when the slots could not be read.</summary>
public sealed record GameStatusSnapshot(GameServerSnapshot Server, IReadOnlyList<GamePlayer>? Players);

/// <summary>One occupied slot; Players and Bots of the server count bots too.</summary>
public sealed record GamePlayer(
    int Slot,
    string? Name,
    GameTeam? Team,
    int? Kills,
    int? Deaths,
    TimeSpan? ConnectedTime,
    bool IsBot,
    int? ClientHandle);
