/*
 * Holds one backend session's state: a cancellation source tied to a lifetime token, the session's
 * main Task, and an optional heartbeat and command poller with their tasks.
 */
using FenteNia.Core.Backend.Transport;

namespace FenteNia.Core.Hosting;

internal sealed class BackendSession : IDisposable
{
    private readonly CancellationTokenSource _cancellation;
    private volatile bool _registering;

    public Task Task { get; set; } = Task.CompletedTask;

    public BackendSession(CancellationToken lifetimeToken)
    {
        // Linked, so cancelling the lifetime token also cancels this session's Token, while
        // CancelAsync cancels only this session.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
    }

    public CancellationToken Token => _cancellation.Token;

    public bool Registering
    {
        get => _registering;
        set => _registering = value;
    }

    public Heartbeat? Heartbeat { get; set; }

    public CommandPoller? Poller { get; set; }

    public Task? HeartbeatTask { get; set; }

    public Task? PollerTask { get; set; }

    /// <summary>
    /// True while Task is unfinished; the default Task.CompletedTask makes a new session count as
    /// not alive.
    /// </summary>
    public bool IsAlive => !Task.IsCompleted;

    public Task CancelAsync() => _cancellation.CancelAsync();

    public void Dispose() => _cancellation.Dispose();
}
