/*
 * Drives a FenteNiaHost end to end against the loopback fake backend and the test runtime. Each
 * test writes a config file into the runtime's config folder and seeds the backend with
 * registration tokens. It then starts the host, waits on backend or log state, and stops it. xUnit
 * builds a new instance for every test, so each test gets its own temp folder, backend and
 * runtime. Dispose closes the listener before deleting the folder.
 */
using FenteNia.Core.Backend.Identity;
using FenteNia.Core.Config;
using FenteNia.Core.Hosting;

namespace FenteNia.Tests;

public sealed class FenteNiaHostTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly FakeBackend _backend = new();
    private readonly TestRuntime _runtime;

    public FenteNiaHostTests()
    {
        _runtime = new TestRuntime(_dir.Path);
        // Configure writes the config file straight into this folder and does not create it, so
        // the folder must exist first.
        Directory.CreateDirectory(_runtime.Paths.Config);
    }

    public void Dispose()
    {
        _backend.Dispose();
        _dir.Dispose();
    }

    /// <summary>
    /// The poll interval defaults to 50 ms to keep tests short. A test passes a long interval to
    /// show that a poll was triggered by a command and not by the timer.
    /// </summary>
    private FenteNiaHost Host(TimeSpan? poll = null)
        => new(new BackendSettings(_backend.Root, poll ?? TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(50)));

    private void Configure(string text) => File.WriteAllText(Path.Combine(_runtime.Paths.Config, CoreOptions.FileName), text);

    /// <summary>
    /// The token is put into the backend map under its lock. The config file is then rewritten to
    /// hold only that token, so a second call replaces the earlier config.
    /// </summary>
    private void Token(string token, long chat)
    {
        _backend.Read(backend => backend.Tokens[token] = chat);
        Configure($$"""{ "registration_token": "{{token}}" }""");
    }

    [Fact]
    public async Task Start_with_a_token_registers_sends_heartbeats_and_answers_a_status_command()
    {
        Token("reg-1", 1001);
        _backend.Queue(1, "status");
        var host = Host();

        host.Start(_runtime);
        // The host is expected to acknowledge command id 1 and send at least one heartbeat before
        // it is stopped.
        await Wait.For(() => _backend.Read(backend => backend.Acknowledged.Contains(1) && backend.Heartbeats.Count > 0), "status reply and heartbeat");
        await host.StopAsync();

        Assert.Equal(1001L, _backend.Read(backend => Assert.Single(backend.Replies)["chat_id"]!.GetValue<long>()));
        // Server id 7 comes from the fake backend's link reply, saved to the identity store in the
        // data folder.
        Assert.Equal(7L, new IdentityStore(_runtime.Paths.Data).Load().State.Identity!.ServerId);
        // The registration token must not appear in any runtime log line.
        Assert.False(_runtime.Logged("reg-1"));
    }

    [Fact]
    public void An_invalid_fentenia_jsonc_refuses_the_start_listing_every_error()
    {
        // Both keys have values of the wrong type. The host must report both, write two "Error:"
        // lines, register no command and send no HTTP request.
        Configure("""{ "debug": "yes", "bots": 3 }""");

        var error = Assert.Throws<InvalidOperationException>(() => Host().Start(_runtime));

        Assert.Contains("debug", error.Message);
        Assert.Contains("bots", error.Message);
        Assert.Equal(2, _runtime.Lines.Count(line => line.StartsWith("Error:")));
        Assert.Empty(_runtime.Registered);
        Assert.Empty(_backend.Paths);
    }

    [Fact]
    public async Task Fentenia_reg_binds_another_chat_from_the_server_console_only()
    {
        Token("reg-1", 1001);
        var host = Host();
        host.Start(_runtime);
        await Wait.For(() => _backend.Read(backend => backend.Heartbeats.Count > 0), "registration");
        // The config now holds a second token, so fentenia_reg links chat 2002. The fake's link
        // reply lists every chat bound so far, so the saved identity ends up with both chats.
        Token("reg-2", 2002);

        _runtime.Run("fentenia_reg", fromServerConsole: false);
        // The refusal is checked before the console run, because that run logs lines of its own.
        var refused = _runtime.Logged("accepted from the server console only");
        _runtime.Run("fentenia_reg");
        await Wait.For(() => _runtime.Logged("chat_id=2002"), "second chat bound");
        await host.StopAsync();

        Assert.True(refused);
        Assert.Equal([1001L, 2002L], new IdentityStore(_runtime.Paths.Data).Load().State.Identity!.Chats.Select(chat => chat.ChatId));
    }

    [Fact]
    public async Task Fentenia_received_polls_at_once_and_stop_flushes_acknowledgements_and_removes_the_commands()
    {
        Token("reg-1", 1001);
        // With a one-hour interval, any poll after the first can only come from fentenia_received.
        var host = Host(poll: TimeSpan.FromHours(1));
        host.Start(_runtime);
        await Wait.For(() => _backend.Paths.Contains("commands"), "first poll");
        _backend.Queue(1, "cmd", new { command = "say hi" });
        // While the command runs, "handled" answers 503, so the acknowledgement cannot be
        // delivered. Once the override is cleared, StopAsync must flush it, and id 1 is then
        // recorded exactly once.
        _backend.Override = path => path == "handled" ? (503, "{}", null) : null;

        _runtime.Run("fentenia_received");
        await Wait.For(() => _runtime.Executed.Count == 1, "the command after fentenia_received");
        _backend.Override = null;
        await host.StopAsync();

        Assert.Equal([1L], _backend.Acknowledged);
        // An empty map shows that stopping disposed every console command registration.
        Assert.Empty(_runtime.Registered);
        Assert.Contains("FenteNia stopped", DayLog.Read(_runtime.Paths.Logs));
    }
}
