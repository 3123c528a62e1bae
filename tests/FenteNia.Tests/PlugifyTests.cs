using FenteNia.Adapter.Plugify;
using FenteNia.Adapter.Plugify.Source2;
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;
using FenteNia.Core.Runtime.Game;

namespace FenteNia.Tests;

public sealed class PlugifyTests
{
    [Fact]
    public async Task The_plug_in_started_on_the_host_stand_in_registers_its_commands_and_reads_the_server_on_a_frame()
    {
        using var dir = new TempDir();
        Natives.Server = new ServerFile("Stand-in server", 27015, "de_inferno", 8, [new PlayerEntry("Alice", 2, 1, 0, false, 10)]);
        Natives.Bind();
        var plugin = new FenteNia.Plugify.FenteNiaPlugin { ConfigsDir = dir.Sub("configs"), DataDir = dir.Sub("data"), LogsDir = dir.Sub("logs") };
        Directory.CreateDirectory(plugin.ConfigsDir);
        File.WriteAllText(Path.Combine(plugin.ConfigsDir, "fentenia.jsonc"), """{ "registration_token": "reg-plugify" }""");

        plugin.OnPluginStart();
        // The command names are captured right after start. By the end they must all be gone from
        // Natives.Commands.
        var commands = Natives.Commands.Keys.Order().ToList();
        await Wait.For(() =>
        {
            // Frames advance only when OnPluginUpdate is called, so the wait loop pumps one frame
            // per check until the day log shows the snapshot.
            plugin.OnPluginUpdate(0.01f);
            return DayLog.Read(plugin.LogsDir).Contains("hostname=Stand-in server");
        }, "the registration's snapshot read");
        plugin.OnPluginEnd();

        Assert.Equal(["fentenia_received", "fentenia_reg"], commands);
        Assert.Contains("port=27015", DayLog.Read(plugin.LogsDir));
        // An empty map shows that OnPluginEnd removed every command it added.
        Assert.Empty(Natives.Commands);
    }

    [Fact]
    public void Unbound_imports_give_one_warning_and_a_clean_S2ImportMissingException()
    {
        using var dir = new TempDir();
        var output = new StringWriter();
        var console = Console.Out;
        // The unbound-imports warning is written to Console.Out. The writer is restored in
        // finally, so later tests get the real console even if an assertion throws.
        Console.SetOut(output);
        try
        {
            // A default S2SdkImports has nothing bound.
            var runtime = new S2Runtime(new global::Plugify.Plugin { ConfigsDir = dir.Path, DataDir = dir.Path, LogsDir = dir.Path },
                new S2SdkImports());

            // Executing throws an exception that names the missing import. Registering fails as a
            // ConsoleCommandRegistrationException. Reading the server does not throw and only
            // yields a null hostname.
            var error = Assert.Throws<S2ImportMissingException>(() => runtime.ServerCommands.Execute("say hi"));
            var registration = Assert.Throws<ConsoleCommandRegistrationException>(
                () => runtime.Commands.Register(new ConsoleCommandDefinition("x", "x", _ => { })));

            Assert.Equal("ServerCommand", error.Import);
            Assert.Contains("AddConsoleCommand", registration.Message);
            Assert.Null(runtime.State.ReadServer().Hostname);
        }
        finally
        {
            Console.SetOut(console);
        }

        // Exactly one "not bound" line is expected, listing the missing imports.
        var warning = Assert.Single(output.ToString().Split('\n'), line => line.Contains("not bound"));
        Assert.Contains("FindConVar, GetConVarValue", warning);
        Assert.Contains("RemoveCommand", warning);
    }

    [Fact]
    public void The_snapshot_reader_counts_players_and_bots_without_SourceTV_and_maps_teams()
    {
        var api = new FakeServerApi();
        var reader = new S2ServerSnapshotReader(api);

        // With 5 slots, slot 3 is not in game and slot 1 is SourceTV, so slots 0, 2 and 4 count as
        // 3 players, and slot 2 is the one bot. A failing IsClientInGame leaves the counts and the
        // player list null, while the hostname is still read.
        var status = reader.ReadStatus();
        api.FailClients = true;
        var failing = reader.ReadStatus();

        Assert.Equal(new GameServerSnapshot("Host", "de_nuke", 5, 3, 1, 27015), status.Server);
        // Slots 0, 2 and 4 report teams 1, 2 and 0, which map to Spectator, Terrorist and None.
        Assert.Equal([GameTeam.Spectator, GameTeam.Terrorist, GameTeam.None], status.Players!.Select(player => player.Team));
        // Slot 0's handle of -1 becomes null, and slots 2 and 4 give 2000 + 1 and 2000 + 2.
        Assert.Equal([null, 2001, 2002], status.Players!.Select(player => player.ClientHandle));
        // The bot's time is null, while the human in slot 4 reporting 0 keeps TimeSpan.Zero.
        Assert.Equal((null, TimeSpan.Zero), (status.Players![1].ConnectedTime, status.Players![2].ConnectedTime));
        Assert.Equal(TimeSpan.FromSeconds(12.5), status.Players![0].ConnectedTime);
        Assert.Equal((null, null, null), (failing.Server.Players, failing.Server.Bots, failing.Players));
        Assert.Equal("Host", failing.Server.Hostname);
    }

    [Fact]
    public void The_command_registry_refuses_duplicates_and_taken_names_and_keeps_a_newer_registration()
    {
        var api = new FakeCommandApi();
        var log = new CollectingLog();
        var registry = new S2ConsoleCommandRegistry(api, log);
        var calls = new List<ConsoleCommandCall>();

        var first = registry.Register(new ConsoleCommandDefinition("fentenia_x", "d", calls.Add));
        // Names are compared without regard to case, so "FENTENIA_X" counts as a duplicate.
        var duplicate = Assert.Throws<ConsoleCommandRegistrationException>(() => registry.Register(new ConsoleCommandDefinition("FENTENIA_X", "d", _ => { })));
        api.Taken = true;
        Assert.Throws<ConsoleCommandRegistrationException>(() => registry.Register(new ConsoleCommandDefinition("other", "d", _ => { })));
        api.Taken = false;
        // Slot -1 marks a call from the server console, and slot 3 a call from a player. The test
        // expects "a" from ["fentenia_x", "a"] and "b" from ["b"].
        var result = api.Callbacks["fentenia_x"](-1, 0, ["fentenia_x", "a"]);
        api.Callbacks["fentenia_x"](3, 0, ["b"]);
        first.Dispose();
        registry.Register(new ConsoleCommandDefinition("fentenia_x", "d", _ => throw new InvalidOperationException("boom")));
        // The throwing handler still yields Handled, and its message ends up in the log.
        var failed = api.Callbacks["fentenia_x"](-1, 0, []);
        // Disposing the old handle a second time must not remove the newer registration, so
        // RemoveCommand stays at one call and the name stays registered.
        first.Dispose();

        Assert.Contains("already registered", duplicate.Message);
        Assert.Equal((S2ConsoleCommandRegistry.Handled, S2ConsoleCommandRegistry.Handled), (result, failed));
        Assert.Equal([(true, "a"), (false, "b")], calls.Select(call => (call.FromServerConsole, call.Arguments.Single())));
        Assert.Contains("boom", log.Text);
        Assert.Equal(["fentenia_x"], registry.Registered);
        Assert.Equal(1, api.Removed);
    }

    private sealed class FakeCommandApi : IS2CommandApi
    {
        public Dictionary<string, S2ConCommandCallback> Callbacks { get; } = [];

        public bool Taken { get; set; }

        public int Removed { get; private set; }

        /// <summary>
        /// AddConsoleCommand returns false while Taken is set. Otherwise it stores the callback,
        /// and the non-null assignment result makes it return true.
        /// </summary>
        public bool AddConsoleCommand(string name, string description, long flags, S2ConCommandCallback callback)
            => !Taken && (Callbacks[name] = callback) is not null;

        public bool RemoveCommand(string name, S2ConCommandCallback callback)
        {
            // Every call is counted, whether or not the name was present.
            Removed++;
            return Callbacks.Remove(name);
        }
    }

    /// <summary>Slots: 0 spectator human, 1 SourceTV, 2 terrorist bot, 3 empty, 4 human of team 0.</summary>
    private sealed class FakeServerApi : IS2ServerApi
    {
        public bool FailClients { get; set; }

        /// <summary>
        /// Both values are padded with spaces, so the reader must trim them to get "Host" and
        /// 27015.
        /// </summary>
        public string? GetConVarValue(string name) => name == "hostname" ? " Host " : " 27015 ";

        public string? GetCurrentMap() => "de_nuke";

        public int GetMaxClients() => 5;

        public bool IsClientInGame(int playerSlot) => FailClients ? throw new InvalidOperationException() : playerSlot != 3;

        public bool IsFakeClient(int playerSlot) => playerSlot == 2;

        public bool IsClientSourceTV(int playerSlot) => playerSlot == 1;

        public string? GetClientName(int playerSlot) => $"p{playerSlot}";

        public int GetClientTeam(int playerSlot) => playerSlot switch { 0 => 1, 2 => 2, _ => 0 };

        public int GetClientKills(int playerSlot) => 1;

        public int GetClientDeaths(int playerSlot) => 2;

        public float GetClientTime(int playerSlot) => playerSlot == 0 ? 12.5f : 0f;

        /// <summary>
        /// Integer division maps slot 2 to 2001 and slot 4 to 2002, and slot 0 gets -1.
        /// </summary>
        public int PlayerSlotToEntHandle(int playerSlot) => playerSlot == 0 ? -1 : 2000 + playerSlot / 2;
    }
}
