using System;
using System.Collections.Generic;

namespace FenteNia.CS2.SDK;

/// <summary>The core's state.</summary>
public enum CoreState
{
    /// <summary>Game server offline.</summary>
    Offline,
    /// <summary>Game server online.</summary>
    Online,
}

/// <summary>A player's scoreboard team.</summary>
public enum PlayerTeam
{
    /// <summary>
    /// No team assigned. As the first member it has the value 0, so it is also what an unset
    /// PlayerTeam field holds. Members are numbered implicitly from 0 in declaration order, so
    /// inserting or reordering members shifts every value after that point and changes what stored
    /// or cast numbers mean.
    /// </summary>
    None,
    /// <summary>
    /// Value 1. Watching rather than playing on either side.
    /// </summary>
    Spectator,
    /// <summary>
    /// Value 2. Terrorist side, whose score appears as ScoreT in a status report.
    /// </summary>
    Terrorist,
    /// <summary>
    /// Value 3. Counter-Terrorist side, whose score appears as ScoreCT in a status report.
    /// </summary>
    CounterTerrorist,
}

/// <summary>Server status payload.</summary>
public sealed record ServerStatusReport
{
    /// <summary>Server hostname.</summary>
    public required string Name { get; init; }
    /// <summary>Currently loaded map.</summary>
    public required string Map { get; init; }
    /// <summary>Players connected.</summary>
    public required int Players { get; init; }
    /// <summary>Maximum player count.</summary>
    public required int MaxPlayers { get; init; }
    /// <summary>Bots connected.</summary>
    public required int Bots { get; init; }
    /// <summary>The player list, if any.</summary>
    public string? PlayersList { get; init; }
    /// <summary>Terrorist team score.</summary>
    public int? ScoreT { get; init; }
    /// <summary>Counter-Terrorist team score.</summary>
    public int? ScoreCT { get; init; }
}

/// <summary>One entry of the most-played leaderboard.</summary>
public sealed record TopEntry
{
    /// <summary>Position on the leaderboard.</summary>
    public required int Place { get; init; }
    /// <summary>Player name.</summary>
    public required string Name { get; init; }
    /// <summary>Total time played.</summary>
    public required TimeSpan PlayTime { get; init; }
    /// <summary>Experience points.</summary>
    public required long Experience { get; init; }
}

/// <summary>The most-played leaderboard.</summary>
public sealed record TopReport
{
    /// <summary>Leaderboard entries.</summary>
    public required IReadOnlyList<TopEntry> Entries { get; init; }
}

/// <summary>One player's rank statistics.</summary>
public sealed record RankStats
{
    /// <summary>Leaderboard position. Null when the player is unplaced.</summary>
    public int? Place { get; init; }
    /// <summary>Numeric rank.</summary>
    public required int Rank { get; init; }
    /// <summary>Experience points.</summary>
    public required long Experience { get; init; }
    /// <summary>Kills.</summary>
    public required int Kills { get; init; }
    /// <summary>Deaths.</summary>
    public required int Deaths { get; init; }
    /// <summary>Shots fired.</summary>
    public required int Shots { get; init; }
    /// <summary>Shots that hit.</summary>
    public required int Hits { get; init; }
    /// <summary>Headshot kills.</summary>
    public required int Headshots { get; init; }
    /// <summary>Assists.</summary>
    public required int Assists { get; init; }
    /// <summary>Rounds won.</summary>
    public required int RoundsWon { get; init; }
    /// <summary>Rounds lost.</summary>
    public required int RoundsLost { get; init; }
    /// <summary>Total time played.</summary>
    public required TimeSpan PlayTime { get; init; }
}

/// <summary>How a command finished.</summary>
public enum CommandStatus
{
    /// <summary>Handled and answered.</summary>
    Handled,
    /// <summary>Not supported by the module.</summary>
    Unsupported,
    /// <summary>The handler failed.</summary>
    Failed,
}
