using System.Linq;
using FenteNia.Core.Backend.Api;
using FenteNia.Core.Backend.Identity;
using FenteNia.Core.Common.Logging;

namespace FenteNia.Core.Backend.Transport;

/// <summary>
/// The outbound command channel: polls <c>GET /api/commands</c>,
/// handles the returned commands in id order, acknowledges the handled ones and then
/// waits out the interval before polling again.
///
/// A <c>status</c> command is answered through <see cref="StatusResponder"/>, a <c>cmd</c> command
/// goes to the runtime command channel; any other type stays unacknowledged and is reported
/// rather than acknowledged, so the backend expires it. A <c>/fentenia_received</c> request wakes
/// the next poll instead of waiting out the interval.
/// </summary>
internal sealed class CommandPoller
{
    private const string StatusType = "status";
    private const string CmdType = "cmd";

    /// Back-off ceiling for the command poll while the backend is failing.
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

    /// How long an acknowledged command id is remembered for duplicate detection –
    /// longer than the backend's 30-second unacknowledged expiry, so a redelivered
    /// command is recognised instead of handled twice.
    public static readonly TimeSpan HandledRetention = TimeSpan.FromMinutes(5);

    /// How long a stopping runtime waits for the backend to acknowledge the commands
    /// already handled – after that the commands expire and are delivered again
    /// (handled once, acknowledged again).
    public static readonly TimeSpan ShutdownAckTimeout = TimeSpan.FromSeconds(1);

    /// The newest remembered ids are enough – a command id older than that window is
    /// expired on the backend (30 s) and cannot be delivered any more.
    private const int MaxRemembered = 512;

    private readonly BackendClient _client;
    private readonly StatusResponder _status;
    private readonly ServerCommandRunner? _cmd;
    private readonly ServerIdentity _identity;
    private readonly ICoreLog _log;
    private readonly TimeSpan _interval;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTime> _now;

    /// id → time the command was handled – duplicate deliveries are acknowledged, never handled twice.
    private readonly Dictionary<long, DateTime> _handled = [];

    /// id → when the condition behind this cycle's message was last reported – repeats go to Debug only.
    private readonly Dictionary<long, DateTime> _reported = [];

    /// Handled commands the backend has not acknowledged yet, completion message included, id order.
    internal IReadOnlyCollection<long> PendingAck => _pendingAck.Keys;

    /// <summary>
    /// Sorted so acknowledgements and their log lines follow id order.
    /// </summary>
    private readonly SortedDictionary<long, string> _pendingAck = [];

    /// <summary>
    /// Reset only by a successful poll. Failed acknowledgements do not count here.
    /// </summary>
    private int _failures;

    /// <summary>
    /// Condition of the last poll (<c>ok</c> or the failing outcome) – read by the dashboard while the
    /// polling loop writes it.
    /// </summary>
    private volatile string? _pollState;

    /// <summary>Last state of the acknowledgement path – shown at Warn only when the path is broken.</summary>
    private string? _ackState;

    /// <summary><see cref="DateTime.UtcNow"/> ticks of the last successful <c>GET /api/commands</c>; <c>0</c> while no poll has succeeded yet.</summary>
    private long _lastPollTicks;

    /// Set by <c>/fentenia_received</c> – the loop polls again without waiting out the interval.
    private TaskCompletionSource _pollNow = NewSignal();

    public CommandPoller(BackendClient client, StatusResponder status, ServerIdentity identity, TimeSpan interval, ICoreLog log,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTime>? now = null, ServerCommandRunner? cmd = null)
    {
        _client = client;
        _status = status;
        _cmd = cmd;
        _identity = identity;
        _interval = interval;
        _log = log;
        // The delay defaults to Task.Delay and the clock to UtcNow. All retention and reporting
        // times use this clock.
        _delay = delay ?? Task.Delay;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>Current poll state from the last cycle; <c>null</c> until the first poll – dashboard chip input only.</summary>
    public string? State => _pollState;

    /// <summary>Time of the last successful <c>GET /api/commands</c>; <c>null</c> while no poll has succeeded yet.</summary>
    public DateTime? LastPollUtc
    {
        get
        {
            // Interlocked.Read keeps the 64-bit tick value from tearing on 32-bit platforms.
            var ticks = Interlocked.Read(ref _lastPollTicks);
            return ticks > 0 ? new DateTime(ticks, DateTimeKind.Utc) : null;
        }
    }

    /// <summary>
    /// Polls right now after the current cycle instead of waiting out the interval – called on
    /// <c>/fentenia_received</c> so its status reply is not delayed by up to a whole poll interval.
    /// </summary>
    public void RequestPollNow() => Volatile.Read(ref _pollNow).TrySetResult();

    /// <summary>
    /// Handles commands until cancellation. On shutdown the commands already handled are
    /// acknowledged once more, within <see cref="ShutdownAckTimeout"/> – an id that never
    /// reaches the backend expires there after 30 s and is delivered again next time.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        _log.Info($"Command polling started: every {_interval.TotalSeconds:0} s (server_id={_identity.ServerId})");

        // On a stop caused by a rejected token, nothing is flushed. Pending ids then expire on the
        // backend.
        try
        {
            while (true)
            {
                // Re-armed before polling: a /fentenia_received landing during the poll or the backend
                // call below completes this task, the delay is cancelled and the next poll starts at once.
                var pollNow = NewSignal();
                // Paired with the Volatile.Read in RequestPollNow, which may run on another
                // thread.
                Volatile.Write(ref _pollNow, pollNow);

                var next = await PollOnceAsync(cancellationToken).ConfigureAwait(false);
                if (next is null)
                    break;

                await WaitAsync(next.Value, pollNow.Task, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            // Cancellation may surface from the delay or from the backend call – look at the token,
            // not the exception type.
            if (cancellationToken.IsCancellationRequested && _pendingAck.Count > 0)
                await FlushOnShutdownAsync().ConfigureAwait(false);
        }
    }

    /// <returns>The delay before the next poll, or <c>null</c> when the backend rejected the token and polling must stop.</returns>
    internal async Task<TimeSpan?> PollOnceAsync(CancellationToken cancellationToken)
    {
        Prune();

        var poll = await Guard(() => _client.GetCommandsAsync(_identity.Token, cancellationToken)).ConfigureAwait(false);

        if (poll.Outcome == BackendOutcome.Unauthorized)
        {
            // Returning null ends RunAsync. Polling stays stopped for this run.
            _log.Error("Command polling stopped: backend rejected the server token (" + poll.Describe()
                + "). The server was probably removed on the backend; register it again with a new /регсервер token");
            return null;
        }

        // Pending acknowledgements flush every cycle – /status commands are fire-and-forget,
        // so on an idle day there would be no next redelivery to carry the ack.
        if (poll.Outcome != BackendOutcome.Ok || poll.Value is null)
        {
            var acked = await AckPendingAsync(cancellationToken).ConfigureAwait(false);
            // Acknowledgements are still flushed when the poll fails. Only a rejected token on the
            // ack stops the run; any other ack failure keeps the ids for the next cycle.
            return acked ? PollFailed(poll) : null;
        }

        // Recovery is logged only after a failure, not on the first successful poll, when the
        // state is still null.
        if (_pollState is not null and not "ok") _log.Info("Command polling recovered");
        _pollState = "ok";
        // Interlocked, because the dashboard reads LastPollUtc from another thread. Zero stays the
        // "never polled" marker.
        Interlocked.Exchange(ref _lastPollTicks, _now().Ticks);
        _failures = 0;

        TimeSpan? pollAgainSoon = null;

        // A null Data list is treated as an empty batch.
        foreach (var command in (poll.Value.Data ?? Array.Empty<CommandEnvelope>()).OrderBy(command => command.Id))
        {
            var (stop, requestedPoll, wait) = await HandleAsync(command, cancellationToken).ConfigureAwait(false);
            if (stop)
                return null;
            if (requestedPoll)
            {
                pollAgainSoon = wait;
                // The remaining commands of this batch stay unhandled and unacknowledged. The
                // backend delivers them again on a later poll.
                break;
            }
        }

        var ackSucceeded = await AckPendingAsync(cancellationToken).ConfigureAwait(false);
        if (!ackSucceeded)
            return null;

        // A postponed command's retry delay can only lengthen the wait, never shorten it. A null
        // or shorter wait gives the normal interval.
        return pollAgainSoon is { } later && later > _interval ? later : _interval;
    }

    /// <returns>
    /// <c>stop</c> for a rejected server token, <c>requestedPoll</c> plus the optional
    /// retry delay when a postponed status command found the backend down.
    /// </returns>
    private async Task<(bool Stop, bool RequestedPoll, TimeSpan? Wait)> HandleAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        // A redelivered id that is already pending keeps its original completion message. Only an
        // id acknowledged earlier gets the "(redelivered)" entry.
        if (_handled.ContainsKey(command.Id))
        {
            // Delivered again before the ack arrived: acknowledged again, never handled again.
            if (!_pendingAck.ContainsKey(command.Id))
                _pendingAck[command.Id] = $"id={command.Id}; type={command.Type} (redelivered)";
            return default;
        }

        // When no ServerCommandRunner was given, a cmd command falls through to the unsupported
        // branch and is left unacknowledged.
        if (string.Equals(command.Type, CmdType, StringComparison.Ordinal) && _cmd is not null)
            return await HandleCmdAsync(command, cancellationToken).ConfigureAwait(false);

        if (!string.Equals(command.Type, StatusType, StringComparison.Ordinal))
        {
            ReportOnce(command.Id, Level.Warn,
                $"Command id={command.Id}; type={command.Type ?? "?"} is not supported yet (Core handles status and cmd); " +
                "left unacknowledged, the backend expires it in 30 s");
            return default;
        }

        ReportOnce(command.Id, Level.Info,
            $"Command received: id={command.Id}; type={command.Type}; chat_id={command.ChatId?.ToString() ?? "?"}; " +
            $"platform={command.Platform ?? "?"}");

        var result = await _status.RespondAsync(command, cancellationToken).ConfigureAwait(false);

        switch (result.Outcome)
        {
            case StatusOutcome.Replied:
                MarkHandled(command.Id, $"Status command completed: id={command.Id}; {result.Detail}");
                break;

            case StatusOutcome.Unknown:
                // Delivery unknown may mean the reply reached the chat: acknowledged without a duplicate reply.
                MarkHandled(command.Id, $"Status command completed with unknown delivery: id={command.Id}");
                _log.Warn($"Status reply for command id={command.Id} may not have been delivered ({result.Detail}); " +
                          "not retried to avoid a duplicate message");
                break;

            case StatusOutcome.Rejected:
                // Acknowledged even without a reply, so the backend stops delivering a command
                // that cannot be answered.
                MarkHandled(command.Id, $"Status command acknowledged without reply: id={command.Id}");
                _log.Warn($"Status command id={command.Id} cannot be answered: {result.Detail}");
                break;

            case StatusOutcome.Unauthorized:
                _log.Error("Command polling stopped: backend rejected the server token (" + result.Detail + ")");
                return (Stop: true, default, default);

            default: // StatusOutcome.RetryLater — nothing is acknowledged, the command comes back after redelivery.
                // The key is the negated id so a postponement is reported once on its own, even
                // after the "Command received" line for the same id has used the positive key. For
                // example, id 42 logs "received" under 42 and "postponed" under -42.
                ReportOnce(-command.Id, Level.Warn, $"Status command id={command.Id} postponed: {result.Detail}");
                // When the backend is not down, the batch continues with the next command.
                return (false, RequestedPoll: result.BackendDown, result.RetryAfter);
        }

        return default;
    }

    /// <summary>
    /// A CMD command through the runtime command channel – every outcome but a postponed one is
    /// terminal (acknowledged, never run twice); a postponed command is handled again after redelivery.
    /// </summary>
    private async Task<(bool Stop, bool RequestedPoll, TimeSpan? Wait)> HandleCmdAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        ReportOnce(command.Id, Level.Info,
            $"Command received: id={command.Id}; type={command.Type}; chat_id={command.ChatId?.ToString() ?? "?"}; " +
            $"platform={command.Platform ?? "?"}");

        // This method is only reached when _cmd is not null, as checked in HandleAsync.
        var result = await _cmd!.RunAsync(command, cancellationToken).ConfigureAwait(false);
        var printable = Printable(result.Command);

        switch (result.Outcome)
        {
            case CmdOutcome.Executed:
                _log.Info($"Command executed: id={command.Id}; command={printable}");
                MarkHandled(command.Id, $"Command acknowledged: id={command.Id}; type=cmd (executed)");
                break;

            case CmdOutcome.Blocked:
                _log.Warn($"Command blocked by command_blacklist.jsonc: id={command.Id}; command={printable}; {result.Detail}");
                MarkHandled(command.Id, $"Command acknowledged: id={command.Id}; type=cmd (blocked, not executed)");
                break;

            case CmdOutcome.Invalid:
                _log.Warn($"Command id={command.Id}; type=cmd is invalid ({result.Detail}); not executed");
                MarkHandled(command.Id, $"Command acknowledged: id={command.Id}; type=cmd (invalid, not executed)");
                break;

            case CmdOutcome.Unknown:
                // The runtime may have forwarded before it failed: acknowledged as already handled, never run twice.
                _log.Warn($"Command id={command.Id}; command={printable} failed in the runtime ({result.Detail}); " +
                          "it may have reached the server, so it is not retried");
                MarkHandled(command.Id, $"Command acknowledged: id={command.Id}; type=cmd (result unknown, not retried)");
                break;

            // Unlike a postponed status command, this neither breaks the batch nor changes the
            // next delay.
            default: // CmdOutcome.RetryLater — the backend cannot take the result; handled again after redelivery.
                ReportOnce(-command.Id, Level.Warn, $"Command id={command.Id}; type=cmd postponed: {result.Detail}");
                break;
        }

        return default;
    }

    /// <summary>One line for the log: single-line and bounded, the raw command can be long.</summary>
    private static string Printable(string command)
    {
        // Single line: the raw command can carry a newline, which would split the log entry across console rows.
        var line = new string(command.Select(ch => char.IsControl(ch) ? ' ' : ch).ToArray());
        // Lines over 200 characters are cut to the first 200 plus an ellipsis. For example, 250
        // characters become 201.
        return line.Length <= 200 ? line : line[..200] + "…";
    }

    /// <summary>
    /// Waits out the poll interval, but wakes early when <paramref name="pollNow"/> completes
    /// (<c>/fentenia_received</c>) – whichever of interval, wake or shutdown comes first.
    /// </summary>
    private async Task WaitAsync(TimeSpan next, Task pollNow, CancellationToken cancellationToken)
    {
        // A wake-up that arrived during the poll skips the wait entirely.
        if (pollNow.IsCompleted)
            return;

        using var wait = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        // The delay is not awaited directly: a wake-up cancels it, and that cancellation must not
        // escape as an OperationCanceledException – only the caller's own shutdown token does that.
        var delay = _delay(next, wait.Token);

        if (await Task.WhenAny(delay, pollNow).ConfigureAwait(false) == pollNow)
        {
            // Cancelling the linked source ends the pending delay instead of leaving it running.
            // The caller's token is unaffected.
            await wait.CancelAsync().ConfigureAwait(false);
            _log.Debug("Command poll requested (fentenia_received)");
            return;
        }

        // Reached only when the delay finished first. Awaiting it surfaces the caller's
        // cancellation, which ends the loop and triggers the shutdown flush.
        await delay.ConfigureAwait(false);
    }

    /// <summary>
    /// Continuations run asynchronously, so TrySetResult in RequestPollNow does not run the poll
    /// loop inline on the caller's thread.
    /// </summary>
    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private void MarkHandled(long id, string completion)
    {
        _handled[id] = _now();
        _pendingAck[id] = completion;
    }

    /// <returns><c>false</c> on a rejected server token – the run must stop.</returns>
    private async Task<bool> AckPendingAsync(CancellationToken cancellationToken)
    {
        if (_pendingAck.Count == 0)
            return true;

        // Snapshot of the ids sent. Only these are removed on success, and only after the backend
        // confirmed them.
        var ids = _pendingAck.Keys.ToList();
        var ack = await Guard(() => _client.AckCommandsAsync(ids, _identity.Token, cancellationToken)).ConfigureAwait(false);

        switch (ack.Outcome)
        {
            case BackendOutcome.Ok:
                foreach (var id in ids)
                {
                    // Completion messages are logged only once the acknowledgement is confirmed.
                    _log.Info(_pendingAck[id]);
                    _pendingAck.Remove(id);
                }
                if (_ackState is not null) _log.Info("Command acknowledgement recovered");
                _ackState = null;
                return true;

            case BackendOutcome.Unauthorized:
                _log.Error("Command polling stopped: backend rejected the server token (" + ack.Describe() + ")");
                return false;

            default:
                // The outcome name is the condition. The same failure repeated logs at Debug, and
                // a success resets it so the next failure warns again.
                var state = ack.Outcome.ToString();
                var message = $"Command acknowledgement failed ({ack.Describe()}) for id={string.Join(",", ids)}; will retry";
                // Per condition, not per attempt: an acknowledgement outage is otherwise one Warn per cycle.
                if (state == _ackState)
                    _log.Debug(message);
                else
                {
                    _ackState = state;
                    _log.Warn(message);
                }
                return true;
        }
    }

    /// <summary>Delay after a failed poll: a rate limit's Retry-After when longer than the poll interval (capped at <see cref="Heartbeat.MaxRetryAfter"/>), otherwise a back-off that doubles per consecutive failure, capped at <see cref="MaxBackoff"/>.</summary>
    private TimeSpan PollFailed(BackendResult<CommandsResponse> poll)
    {
        _failures++;
        // A rate limit's Retry-After is used only when it is longer than the interval. _failures
        // still grows during rate limiting, so back-off resumes from a higher step afterwards.
        var wait = poll.Outcome == BackendOutcome.RateLimited && poll.RetryAfter is { } limit && limit > _interval
            ? Heartbeat.CapRetryAfter(limit)
            : Backoff(_failures);

        var state = poll.Outcome.ToString();
        var message = $"Command polling failed ({poll.Outcome}: {poll.Describe()}); next in {wait.TotalSeconds:0} s";
        // _pollState holds "ok" or the last failing outcome name. Repeating the same failure logs
        // at Debug only.
        if (state == _pollState)
            _log.Debug(message);
        else
        {
            _pollState = state;
            // Server errors, lost connections and rejections are Error. Other failures, such as a
            // rate limit, are Warn.
            if (poll.Outcome is BackendOutcome.ServerError or BackendOutcome.ConnectionLost or BackendOutcome.Rejected)
                _log.Error(message);
            else
                _log.Warn(message);
        }

        return wait;
    }

    private TimeSpan Backoff(int failures)
    {
        // Doubling starts at two intervals and the exponent stops at 10. For a 5 s interval,
        // failures 1, 2 and 3 give 10, 20 and 40 s, and failure 4 would give 80 s but is capped at
        // 60 s. The outer Max keeps the wait at least one interval when the interval itself
        // exceeds MaxBackoff.
        var multiplier = Math.Pow(2, Math.Min(failures, 10));
        var ticks = Math.Max(Math.Min(_interval.Ticks * multiplier, MaxBackoff.Ticks), _interval.Ticks);
        return TimeSpan.FromTicks((long)ticks);
    }

    private async Task FlushOnShutdownAsync()
    {
        // A fresh bounded source, deliberately not the per-request one – the shutdown token is already cancelled here.
        using var timeout = new CancellationTokenSource(ShutdownAckTimeout);

        try
        {
            var ids = _pendingAck.Keys.ToList();
            // Not wrapped in Guard. The timeout's cancellation and any other exception both land
            // in the catch below.
            var ack = await _client.AckCommandsAsync(ids, _identity.Token, timeout.Token).ConfigureAwait(false);

            if (ack.Outcome == BackendOutcome.Ok)
            {
                foreach (var id in ids)
                    _log.Info(_pendingAck[id]);
                // Cleared only on success. Otherwise the ids expire on the backend and are
                // delivered again on the next run.
                _pendingAck.Clear();
            }
            else
                _log.Warn("Command acknowledgement on stop failed (" + ack.Describe() + ") for id=" + string.Join(",", ids));
        }
        catch (Exception ex)
        {
            _log.Warn("Command acknowledgement on stop failed (" + ex.GetType().Name + ") for id=" + string.Join(",", _pendingAck.Keys));
        }
    }

    /// <summary>
    /// Any exception from a backend call becomes a <see cref="BackendOutcome.ConnectionLost"/> result,
    /// so a failing call does not abort the run. Cancellation still propagates.
    /// </summary>
    private static async Task<BackendResult<T>> Guard<T>(Func<Task<BackendResult<T>>> call) where T : class
    {
        try
        {
            // OperationCanceledException, including TaskCanceledException, passes through
            // unchanged.
            return await call().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return BackendResult<T>.Failure(BackendOutcome.ConnectionLost, statusCode: null, error: ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void ReportOnce(long key, Level level, string message)
    {
        // A key stays reported until Prune drops it after HandledRetention. A later occurrence
        // then logs again at its own level.
        if (_reported.ContainsKey(key))
        {
            _log.Debug(message);
            return;
        }

        _reported[key] = _now();
        if (level == Level.Info) _log.Info(message);
        else _log.Warn(message);
    }

    private void Prune()
    {
        var threshold = _now() - HandledRetention;
        // A handled id is kept past HandledRetention while its ack is still pending, so a
        // redelivery of it is still recognised and not handled again.
        Prune(_handled, threshold, id => _pendingAck.ContainsKey(id));
        Prune(_reported, threshold, _ => false);
    }

    internal static void Prune(Dictionary<long, DateTime> items, DateTime threshold, Func<long, bool> keep)
    {
        foreach (var (id, time) in items.ToList())
            if (time < threshold && !keep(id))
                items.Remove(id);

        // The count cap drops the oldest entries beyond MaxRemembered, but the keep predicate
        // still protects ids awaiting acknowledgement. The dictionary can therefore stay above the
        // cap. For example, 520 entries with 3 pending among the oldest 8 leaves 515.
        foreach (var (id, _) in items.OrderBy(item => item.Value).Take(Math.Max(items.Count - MaxRemembered, 0)).ToList())
            if (!keep(id))
                items.Remove(id);
    }

    private enum Level { Info, Warn }
}
