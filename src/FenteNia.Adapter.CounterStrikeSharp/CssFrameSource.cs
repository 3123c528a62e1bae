/*
 * Holds two runtime services: CssLogSink writes prefixed lines to the process console, and
 * CssFrameSource fans each Tick out to subscribed actions. Subscribers live in an array that is
 * replaced under a lock on every Subscribe or Remove. Tick reads the current array without
 * locking, so a handler added or removed during a tick takes effect from the next one. Each
 * handler runs in its own try, so one failing handler is logged and the rest still run.
 */
using FenteNia.Core.Runtime;

namespace FenteNia.Adapter.CounterStrikeSharp;

/// <summary>
/// Версионно-нейтральный журнал: прямой вывод в консоль сервера.
/// </summary>
internal sealed class CssLogSink : IRuntimeLogSink
{
    private readonly object _gate = new();

    public void Write(RuntimeLogLevel level, string message)
    {
        // Info and any unrecognized level get no level tag. For example, Warning with "x" prints
        // "[FenteNia] WARN: x".
        var line = level switch
        {
            RuntimeLogLevel.Warning => $"[FenteNia] WARN: {message}",
            RuntimeLogLevel.Error => $"[FenteNia] ERROR: {message}",
            RuntimeLogLevel.Debug => $"[FenteNia] DEBUG: {message}",
            _ => $"[FenteNia] {message}",
        };
        try
        {
            // The lock keeps lines from concurrent writers from interleaving.
            lock (_gate)
            {
                Console.WriteLine(line);
            }
        }
        catch
        {
            // Журнал — вспомогательный канал: его сбой не должен валить тик сервера.
        }
    }
}

public sealed class CssFrameSource : IFrameSource
{
    private readonly IRuntimeLogSink _log;
    private readonly object _gate = new();
    /// <summary>
    /// Never mutated in place: every change publishes a new array, so an iteration in Tick never
    /// sees a half-changed array.
    /// </summary>
    private Action[] _handlers = Array.Empty<Action>();

    internal CssFrameSource(IRuntimeLogSink log) => _log = log;

    /// <summary>
    /// The volatile read pairs with the array swaps, so the count reflects the latest published
    /// array.
    /// </summary>
    public int Subscribers => Volatile.Read(ref _handlers).Length;

    public IDisposable Subscribe(Action onFrame)
    {
        ArgumentNullException.ThrowIfNull(onFrame);
        // Duplicates are allowed; subscribing the same delegate twice makes it run twice per tick.
        lock (_gate) _handlers = [.. _handlers, onFrame];
        return new Subscription(this, onFrame);
    }

    public void Tick()
    {
        foreach (var handler in Volatile.Read(ref _handlers))
        {
            try
            {
                handler();
            }
            catch (Exception ex)
            {
                // Only the exception type and message are logged, not the stack trace.
                _log.Write(RuntimeLogLevel.Error, $"Game frame handler failed: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    private void Remove(Action handler)
    {
        // Drops every entry that is the same delegate object. If one delegate was subscribed
        // twice, disposing either subscription removes both.
        lock (_gate) _handlers = _handlers.Where(existing => !ReferenceEquals(existing, handler)).ToArray();
    }

    private sealed class Subscription : IDisposable
    {
        private readonly CssFrameSource _source;
        private readonly Action _handler;
        private int _disposed;

        public Subscription(CssFrameSource source, Action handler)
        {
            _source = source;
            _handler = handler;
        }

        public void Dispose()
        {
            // Disposal is one-shot, so repeated Dispose calls do not rebuild the array again.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) _source.Remove(_handler);
        }
    }
}
