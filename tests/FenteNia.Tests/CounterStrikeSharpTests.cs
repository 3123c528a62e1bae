using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using FenteNia.Adapter.CounterStrikeSharp;
using FenteNia.Adapter.CounterStrikeSharp.Commands;
using FenteNia.Adapter.CounterStrikeSharp.Game;
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;
using FenteNia.Core.Runtime.Game;

namespace FenteNia.Tests;

public sealed class CounterStrikeSharpTests
{
    [Fact]
    public async Task The_plug_in_loaded_through_the_stand_in_API_runs_FenteNia_and_unload_removes_its_hooks()
    {
        using var dir = new TempDir();
        var module = Path.Combine(dir.Path, "plugins", "FenteNia");
        // The config folder sits under configs/plugins beside the plugins folder, the layout the
        // runtime paths require.
        var config = Path.Combine(dir.Path, "configs", "plugins", "FenteNia");
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "fentenia.jsonc"), """{ "registration_token": "reg-css" }""");
        InMemoryServer.ConVars["hostname"] = "CSS server";
        InMemoryServer.ConVars["hostport"] = "27016";
        var plugin = new FenteNia.CounterStrikeSharp.FenteNiaPlugin { ModuleDirectory = module };

        plugin.Load(false);
        var commands = InMemoryServer.CommandNames.Order().ToList();
        var listeners = InMemoryServer.ListenerCount;
        var logs = Path.Combine(dir.Path, "logs");
        // Ticks are fired on every check so the registration's snapshot read can complete; the
        // wait ends once the day log shows the hostname.
        await Wait.For(() =>
        {
            InMemoryServer.Fire<Listeners.OnTick>(tick => tick());
            return DayLog.Read(logs).Contains("hostname=CSS server");
        }, "the registration's snapshot read");
        plugin.Unload(false);

        Assert.Equal(["fentenia_received", "fentenia_reg"], commands);
        // Load adds three listeners and two commands, and unload must remove them all.
        Assert.Equal(3, listeners);
        Assert.Contains("port=27016", DayLog.Read(logs));
        Assert.Equal(0, InMemoryServer.ListenerCount);
        Assert.Empty(InMemoryServer.CommandNames);
    }

    [Fact]
    public void The_snapshot_reader_counts_without_SourceTV_maps_teams_and_times_only_the_same_visit()
    {
        var times = new CssConnectionTimes();
        var api = new FakeServerApi();
        var reader = new CssServerSnapshotReader(api, times);
        // Times are recorded per slot and user id. Slot 0 matches its user 10, and slot 3 was
        // recorded for user 99 but now holds user 11. The bot in slot 2 was never recorded, so
        // only slot 0 gets a time.
        times.Entered(0, 10);
        times.Entered(3, 99);

        var status = reader.ReadStatus();

        // SourceTV in slot 1 is left out, leaving three clients of which one is a bot, and the
        // padded map name is trimmed.
        Assert.Equal(new GameServerSnapshot("Host", "de_vertigo", 4, 3, 1, 27015), status.Server);
        // Team 3 maps to CounterTerrorist, 2 to Terrorist and 0 to None.
        Assert.Equal([GameTeam.CounterTerrorist, GameTeam.Terrorist, GameTeam.None], status.Players!.Select(player => player.Team));
        Assert.NotNull(status.Players![0].ConnectedTime);
        Assert.Null(status.Players![1].ConnectedTime);
        Assert.Null(status.Players![2].ConnectedTime);
        // A throwing Kills read becomes null without failing the snapshot, while Deaths is still
        // read.
        Assert.Equal((null, 4), (status.Players![2].Kills, status.Players![2].Deaths));
    }

    [Fact]
    public void The_command_registry_refuses_duplicates_and_failed_adds_logs_handler_failures_and_ignores_stale_disposes()
    {
        var api = new FakeCommandApi();
        var log = new CollectingLog();
        var registry = new CssConsoleCommandRegistry(api, log);

        var first = registry.Register(new ConsoleCommandDefinition("fentenia_x", "d", _ => throw new InvalidOperationException("boom")));
        // Names are compared without case, so this is a duplicate. A failing native add is
        // likewise wrapped as a registration error, and that name is not kept.
        Assert.Throws<ConsoleCommandRegistrationException>(() => registry.Register(new ConsoleCommandDefinition("FENTENIA_X", "d", _ => { })));
        api.Fail = true;
        Assert.Throws<ConsoleCommandRegistrationException>(() => registry.Register(new ConsoleCommandDefinition("other", "d", _ => { })));
        api.Fail = false;
        // The throwing handler is invoked; the registry must log the exception rather than let it
        // escape.
        api.Handlers["fentenia_x"](true, []);
        first.Dispose();
        var calls = new List<ConsoleCommandCall>();
        registry.Register(new ConsoleCommandDefinition("fentenia_x", "d", calls.Add));
        // This second Dispose is stale. The fake removes by name alone, so if it reached the API
        // the new handler would be gone and the call below would throw.
        first.Dispose();
        api.Handlers["fentenia_x"](false, ["a"]);

        Assert.Contains("boom", log.Text);
        Assert.Equal(["fentenia_x"], registry.Registered);
        // The handler's first argument becomes FromServerConsole.
        Assert.Equal((false, "a"), (calls.Single().FromServerConsole, calls.Single().Arguments.Single()));
    }

    [Fact]
    public void Runtime_paths_need_the_plugins_layout()
    {
        // The trailing slash is accepted. Configs lands under configs/plugins/FenteNia, and data
        // and logs under the counterstrikesharp folder. A path outside a plugins folder, or a
        // blank one, throws.
        var paths = CssRuntimePaths.FromModuleDirectory("/srv/cs2/addons/counterstrikesharp/plugins/FenteNia/");

        Assert.Equal(new RuntimePaths("/srv/cs2/addons/counterstrikesharp/configs/plugins/FenteNia",
            "/srv/cs2/addons/counterstrikesharp/data", "/srv/cs2/addons/counterstrikesharp/logs"), paths);
        Assert.Throws<InvalidOperationException>(() => CssRuntimePaths.FromModuleDirectory("/srv/cs2/addons/FenteNia"));
        Assert.Throws<InvalidOperationException>(() => CssRuntimePaths.FromModuleDirectory(" "));
    }

    private sealed class FakeCommandApi : ICssCommandApi
    {
        public Dictionary<string, CssCommandHandler> Handlers { get; } = [];

        public bool Fail { get; set; }

        public void AddCommand(string name, string description, CssCommandHandler handler)
            => Handlers[name] = Fail ? throw new InvalidOperationException("native") : handler;

        public void RemoveCommand(string name, CssCommandHandler handler) => Handlers.Remove(name);
    }

    /// <summary>Slots: 0 CT human (user 10), 1 SourceTV, 2 T bot, 3 human of team 0 (user 11) whose kills throw.</summary>
    private sealed class FakeServerApi : ICssServerApi
    {
        public string? GetHostname() => "Host";

        public int? GetHostPort() => 27015;

        public string GetMapName() => " de_vertigo ";

        public int GetMaxPlayers() => 4;

        /// <summary>
        /// Every slot from 3 up gets the same team-0 client whose Kills throw.
        /// </summary>
        public ICssClient? GetClient(int slot) => slot switch
        {
            0 => new Client(false, false, 3, 10),
            1 => new Client(true, false, 0, null),
            2 => new Client(false, true, 2, 12),
            _ => new Client(false, false, 0, 11, ThrowKills: true),
        };

        private sealed record Client(bool IsSourceTv, bool IsBot, int Team, int? UserId, bool ThrowKills = false) : ICssClient
        {
            public bool IsInGame => true;

            public string? Name => "n";

            public int Kills => ThrowKills ? throw new InvalidOperationException() : 1;

            public int Deaths => 4;
        }
    }
}
