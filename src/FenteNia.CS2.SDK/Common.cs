/*
 * Immutable player and server records whose properties are all required and init-only, so each
 * must be set in an object initializer, and equality compares every property by value.
 */
namespace FenteNia.CS2.SDK;

public sealed record PlayerRef
{
    public required int Slot { get; init; }

    public required int UserId { get; init; }
}

public sealed record PlayerSnapshot
{
    /// <summary>
    /// PlayerSnapshot nests a PlayerRef, so two snapshots compare equal only if their slot and user
    /// id match.
    /// </summary>
    public required PlayerRef Player { get; init; }

    public required string Name { get; init; }

    public required ulong SteamId64 { get; init; }

    public required bool IsBot { get; init; }

    public required PlayerTeam Team { get; init; }

    public required int Kills { get; init; }

    public required int Deaths { get; init; }

    public required TimeSpan ConnectedFor { get; init; }
}

public sealed record ServerSnapshot
{
    public required string Name { get; init; }

    public required string Map { get; init; }

    public required int MaxPlayers { get; init; }

    public required int ScoreT { get; init; }

    public required int ScoreCT { get; init; }
}
