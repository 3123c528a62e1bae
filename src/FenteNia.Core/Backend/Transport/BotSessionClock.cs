using FenteNia.Core.Runtime.Game;

namespace FenteNia.Core.Backend.Transport;

/// <summary>
/// Gives every bot the deterministic session "connected time" the real game shows: a random
/// initial delay (<see cref="RandomInitial"/>) plus the elapsed wall time, reset whenever the bot
/// reappears after being absent. Not individual real sessions — only how long each has been merged.
/// </summary>
/// <param name="nextInitial">Produces each (re)appearance's initial offset; defaults to
/// <see cref="RandomInitial(Random)"/>. Injectable so tests are deterministic.</param>
internal sealed class BotSessionClock(TimeProvider? time = null, Func<TimeSpan>? nextInitial = null)
{
    /// <summary>Initial-offset bounds, both inclusive: a bot is random in [2, 15] min.</summary>
    public static readonly TimeSpan MinInitial = TimeSpan.FromMinutes(2);

    /// <summary>Inclusive high bound of the initial-offset range.</summary>
    public static readonly TimeSpan MaxInitial = TimeSpan.FromMinutes(15);

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Func<TimeSpan> _nextInitial = nextInitial ?? (() => RandomInitial(Random.Shared));
    private readonly object _gate = new();
    /// <summary>
    /// Started is a TimeProvider timestamp, only meaningful through GetElapsedTime on the same
    /// provider.
    /// </summary>
    private readonly Dictionary<BotKey, (TimeSpan Initial, long Started)> _bots = [];

    /// <summary>Tracked bots. For tests.</summary>
    public int Count
    {
        get { lock (_gate) return _bots.Count; }
    }

    /// <summary>
    /// A uniformly random whole-second duration in
    /// <c>[<see cref="MinInitial"/>, <see cref="MaxInitial"/>]</c>.
    /// </summary>
    public static TimeSpan RandomInitial(Random random) =>
        TimeSpan.FromSeconds(random.Next((int)MinInitial.TotalSeconds, (int)MaxInitial.TotalSeconds + 1));

    /// <summary>
    /// Returns <paramref name="players"/> with every bot's <see cref="GamePlayer.ConnectedTime"/>
    /// stamped. A bot not seen before is an appearance, which starts its clock. Humans pass through
    /// untouched.
    /// </summary>
    public IReadOnlyList<GamePlayer> Apply(IReadOnlyList<GamePlayer> players)
    {
        // Each call must pass the full roster, because any bot missing from it is forgotten at the
        // end.
        lock (_gate)
        {
            // One timestamp serves the whole call, so a bot first seen here gets zero elapsed time
            // and shows exactly its initial offset.
            var now = _time.GetTimestamp();
            var present = new HashSet<BotKey>();
            var result = new List<GamePlayer>(players.Count);

            foreach (var player in players)
            {
                if (!player.IsBot)
                {
                    result.Add(player);
                    continue;
                }

                // Slot, handle and name together form the identity. A change in any of them counts
                // as a new appearance with a fresh clock, and the old key is dropped below.
                var key = new BotKey(player.Slot, player.ClientHandle, player.Name);
                present.Add(key);

                if (!_bots.TryGetValue(key, out var entry))
                {
                    entry = (_nextInitial(), now); // newly seen this game: a fresh appearance
                    _bots[key] = entry;
                }

                // Example: initial 5 min, appeared 90 s ago, so the bot shows 6 min 30 s.
                result.Add(player with { ConnectedTime = entry.Initial + _time.GetElapsedTime(entry.Started, now) });
            }

            // Forget bots no longer present, so a later reappearance starts a fresh clock.
            foreach (var key in _bots.Keys.Where(key => !present.Contains(key)).ToList())
                _bots.Remove(key);

            return result;
        }
    }

    private readonly record struct BotKey(int Slot, int? Handle, string? Name);
}
