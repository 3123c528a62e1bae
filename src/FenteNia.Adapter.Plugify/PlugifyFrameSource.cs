using FenteNia.Core.Runtime;

namespace FenteNia.Adapter.Plugify;

/// <summary>
/// Engine frame source that fans each tick out to whoever asked for it.
/// </summary>
public sealed class PlugifyFrameSource : IFrameSource
{
    private readonly IRuntimeLogSink _log;
    private readonly object _gate = new();
    /// <summary>
    /// Replaced as a whole under _gate and never changed in place, so Tick can read it without
    /// taking the lock.
    /// </summary>
    private Action[] _handlers = Array.Empty<Action>();

    internal PlugifyFrameSource(IRuntimeLogSink log)
    {
        _log = log;
    }

    public IDisposable Subscribe(Action onFrame)
    {
        ArgumentNullException.ThrowIfNull(onFrame);
        lock (_gate)
        {
            // Copy-on-write: a Tick already running keeps the old array, and the new handler first
            // runs on the next tick. Subscribing the same delegate twice adds it twice.
            _handlers = [.. _handlers, onFrame];
        }
        return new Subscription(this, onFrame);
    }

    /// <summary>
    /// Iterates an immutable snapshot so subscribing or unsubscribing from inside a handler
    /// neither throws nor races, and the lock is never held across a handler - a handler is
    /// allowed to do real work.
    /// </summary>
    public void Tick()
    {
        foreach (var handler in Volatile.Read(ref _handlers))
        {
            try
            {
                handler();
            }
            catch (Exception exception)
            {
                // A failing handler is logged, and the remaining handlers still run this tick.
                _log.Write(RuntimeLogLevel.Error, $"Game frame handler failed: {exception.GetType().Name}: {exception.Message}");
            }
        }
    }

    private void Remove(Action handler)
    {
        lock (_gate)
        {
            // Drops every entry equal to the handler, so a delegate subscribed twice loses both
            // copies on the first Dispose.
            _handlers = [.. _handlers.Where(existing => existing != handler)];
        }
    }

    private sealed class Subscription(PlugifyFrameSource source, Action handler) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // The exchange makes a second Dispose do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) is 0)
            {
                source.Remove(handler);
            }
        }
    }
}
