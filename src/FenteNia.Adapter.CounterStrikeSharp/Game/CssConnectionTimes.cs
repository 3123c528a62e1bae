/*
 * Tracks when each player slot was filled, storing the UserId seen on entry and a TimeProvider
 * timestamp. Entered overwrites a slot, Left clears it, and Get returns elapsed time only while
 * the caller's UserId matches the stored one. All access goes through one lock.
 */
namespace FenteNia.Adapter.CounterStrikeSharp.Game;

/// <summary>
/// Ключ — слот + его UserId тогда: слот переиспользуется, а UserId один на весь визит игрока.
/// </summary>
internal sealed class CssConnectionTimes
{
    private readonly object _gate = new();
    private readonly TimeProvider _time;
    private readonly Dictionary<int, (int? UserId, long Started)> _slots = new();

    /// <summary>
    /// The clock is injectable and defaults to the system clock.
    /// </summary>
    public CssConnectionTimes(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    public int Count
    {
        get
        {
            lock (_gate) return _slots.Count;
        }
    }

    public void Entered(int slot, int? userId)
    {
        // Re-entering a slot replaces the earlier entry and restarts its timer.
        lock (_gate) _slots[slot] = (userId, _time.GetTimestamp());
    }

    public void Left(int slot)
    {
        lock (_gate) _slots.Remove(slot);
    }

    public TimeSpan? Get(int slot, int? userId)
    {
        lock (_gate)
        {
            // Returns null when the slot is empty, the ids differ or the id is null. For example,
            // with slot 3 stored under UserId 7, Get(3, 7) returns the elapsed time and Get(3, 8)
            // returns null.
            return _slots.TryGetValue(slot, out var entry) && entry.UserId == userId && userId is not null
                ? _time.GetElapsedTime(entry.Started)
                : null;
        }
    }
}
