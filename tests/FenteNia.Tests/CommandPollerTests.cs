/*
 * Exercises the command poller and the heartbeat against the fake backend. Each poll fetches
 * queued commands, hands status commands to the status responder and cmd commands to the server
 * command runner, then acknowledges the handled ids. Ids whose acknowledgement fails are kept and
 * sent on the next cycle. xUnit builds a new instance per test, so every test gets its own temp
 * folder, fake backend and client, released in Dispose. A null return from a poll or a beat means
 * that loop has stopped.
 */
using FenteNia.Core.Backend;
using FenteNia.Core.Backend.Identity;
using FenteNia.Core.Backend.Transport;
using FenteNia.Core.Common.Logging;
using FenteNia.Core.Config;
using FenteNia.Core.Runtime;

namespace FenteNia.Tests;

public sealed class CommandPollerTests : IDisposable
{
    private static readonly ServerIdentity Identity = new(7, FakeBackend.ServerToken, new Uri("https://host/api/v1/"), DateTimeOffset.UtcNow, []);

    private readonly TempDir _dir = new();
    private readonly FakeBackend _backend = new();
    private readonly TestRuntime _runtime;
    private readonly BackendClient _client;

    public CommandPollerTests()
    {
        _runtime = new TestRuntime(_dir.Path);
        _client = new BackendClient(_backend.Root);
    }

    public void Dispose()
    {
        _client.Dispose();
        _backend.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// Every call builds a fresh game thread and responder; bot sessions start at three minutes,
    /// which is where the bot's 0:03:00 comes from, and only rcon_password is blacklisted.
    /// </summary>
    private CommandPoller Poller(BotsMode bots = BotsMode.Bots)
    {
        var game = new GameThread(_runtime);
        var options = new CoreOptions { Bots = bots };
        var log = new CoreLog(_runtime, null, new SecretMasker(), false);
        return new CommandPoller(_client,
            new StatusResponder(_client, Identity, game, _runtime, new BotSessionClock(nextInitial: () => TimeSpan.FromMinutes(3)), options),
            Identity, TimeSpan.FromSeconds(3), log, cmd: new ServerCommandRunner(game, _runtime, CommandBlacklist.FromEntries(["rcon_password"])));
    }

    [Fact]
    public async Task A_status_command_is_answered_and_acknowledged_with_players_laid_out_by_the_bots_mode()
    {
        var lists = new List<string>();
        foreach (var mode in new[] { BotsMode.Bots, BotsMode.Hidden, BotsMode.Players })
        {
            _backend.Queue(lists.Count + 1, "status", chatId: 1001);
            await Poller(mode).PollOnceAsync(CancellationToken.None);
            // Replies[^1] is the reply to the command just queued, so lists fills in Bots, Hidden,
            // Players order.
            lists.Add(_backend.Read(backend => backend.Replies[^1]["players_list"]!.GetValue<string>()));
        }

        var reply = _backend.Read(backend => backend.Replies[0]);
        Assert.Equal((1001L, "Test server", "0.0.0.0:27015", 2, 1, 10, "de_dust2"),
            (reply["chat_id"]!.GetValue<long>(), reply["name"]!.GetValue<string>(), reply["address"]!.GetValue<string>(),
             reply["players"]!.GetValue<int>(), reply["bots"]!.GetValue<int>(), reply["max_players"]!.GetValue<int>(), reply["map"]!.GetValue<string>()));
        // Bots mode lists the bot with its own mark, Hidden leaves it out of the list, and Players
        // lists it among the humans with a different mark.
        Assert.Equal("🔥 Alice · 5/1 · 0:01:15\n🤖 BOT Kim · 2/2 · 0:03:00", lists[0]);
        Assert.Equal("🔥 Alice · 5/1 · 0:01:15", lists[1]);
        Assert.Equal("🔥 Alice · 5/1 · 0:01:15\n🧊 BOT Kim · 2/2 · 0:03:00", lists[2]);
        Assert.Equal([1L, 2L, 3L], _backend.Acknowledged);
    }

    [Fact]
    public async Task Cmd_commands_run_unless_blocked_or_invalid_and_all_are_acknowledged()
    {
        _backend.Queue(1, "cmd", new { command = "mp_restartgame 1" });
        // Blacklist matching ignores case, so the upper-case line is blocked; the blank and
        // missing commands are invalid, yet all four ids are acknowledged while only the first
        // runs.
        _backend.Queue(2, "cmd", new { command = "RCON_PASSWORD x" });
        _backend.Queue(3, "cmd", new { command = " " });
        _backend.Queue(4, "cmd");

        await Poller().PollOnceAsync(CancellationToken.None);

        Assert.Equal(["mp_restartgame 1"], _runtime.Executed);
        Assert.Equal([1L, 2L, 3L, 4L], _backend.Acknowledged);
        Assert.True(_runtime.Logged("blocked by 'rcon_password'"));
    }

    [Fact]
    public async Task An_unsupported_type_stays_unacknowledged_and_a_redelivered_id_is_acknowledged_but_not_run_again()
    {
        var poller = Poller();
        _backend.Queue(1, "cmd", new { command = "say hi" });
        await poller.PollOnceAsync(CancellationToken.None);
        // The redelivered id 1 is acknowledged again but not run twice; the unsupported vote is
        // never acknowledged, so it remains the one command left in the fake's queue.
        _backend.Queue(1, "cmd", new { command = "say hi" });
        _backend.Queue(2, "vote");

        await poller.PollOnceAsync(CancellationToken.None);

        Assert.Equal(["say hi"], _runtime.Executed);
        Assert.Equal([1L, 1L], _backend.Acknowledged);
        Assert.Equal(2L, _backend.Read(backend => Assert.Single(backend.Commands)["id"]!.GetValue<long>()));
    }

    [Fact]
    public async Task A_failed_acknowledgement_is_retried_on_the_next_cycle()
    {
        var poller = Poller();
        _backend.Queue(1, "status");
        // First cycle: the status reply is sent but the ack gets 500, leaving id 1 pending. Second
        // cycle: fetching fails with 503, yet the pending id is still acknowledged and the reply
        // is not sent again.
        _backend.Override = path => path == "handled" ? (500, "{}", null) : null;

        await poller.PollOnceAsync(CancellationToken.None);
        var pending = poller.PendingAck.ToList();
        _backend.Override = path => path == "commands" ? (503, "{}", null) : null;
        await poller.PollOnceAsync(CancellationToken.None);

        Assert.Equal([1L], pending);
        Assert.Equal([1L], _backend.Acknowledged);
        Assert.Empty(poller.PendingAck);
        Assert.Single(_backend.Replies);
    }

    [Fact]
    public async Task A_rejected_server_token_stops_polling()
    {
        // A 401 on fetching makes the poll return null, so no further poll is scheduled, and logs
        // that polling stopped.
        _backend.Override = path => path == "commands" ? (401, """{"error":"invalid_api_key"}""", null) : null;

        var next = await Poller().PollOnceAsync(CancellationToken.None);

        Assert.Null(next);
        Assert.True(_runtime.Logged("Command polling stopped"));
    }

    [Fact]
    public async Task A_heartbeat_sends_the_snapshot_and_a_rejected_token_stops_it()
    {
        var log = new CoreLog(_runtime, null, new SecretMasker(), false);
        var game = new GameThread(_runtime);
        // The start time is set 60 seconds back, so uptime should be about 60; the range allows
        // for rounding and a slow run. The snapshot is read through the game thread.
        var heartbeat = new Heartbeat(_client, Identity, token => game.RunAsync(_runtime.ReadServer, token),
            new CoreOptions { Address = ServerAddress.Parse("203.0.113.10:27016") }, TimeSpan.FromSeconds(30), DateTime.UtcNow.AddSeconds(-60), log);

        var next = await heartbeat.BeatAsync(CancellationToken.None);
        _backend.Override = _ => (401, "{}", null);
        var stopped = await heartbeat.BeatAsync(CancellationToken.None);

        var sent = _backend.Read(backend => Assert.Single(backend.Heartbeats));
        // The sent address is the configured one, not the address the server reports.
        Assert.Equal(("203.0.113.10:27016", "Test server", 2, 10, 1, "de_dust2"),
            (sent["address"]!.GetValue<string>(), sent["name"]!.GetValue<string>(), sent["players"]!.GetValue<int>(),
             sent["max_players"]!.GetValue<int>(), sent["bots"]!.GetValue<int>(), sent["map"]!.GetValue<string>()));
        Assert.InRange(sent["uptime_seconds"]!.GetValue<long>(), 59, 70);
        Assert.Equal(TimeSpan.FromSeconds(30), next);
        Assert.Null(stopped);
    }
}
