/*
 * Assembles the CounterStrikeSharp adapter behind IFenteNiaRuntime. The internal constructor
 * builds every service from injected seams: paths, the log sink, the frame source, a snapshot
 * reader sharing one CssConnectionTimes, the console-command registry and the server-command
 * executor. The public constructor feeds it native implementations from a live plugin and then
 * registers three plugin listeners. Each server tick drives CssFrameSource.Tick, while client
 * put-in-server and disconnect events update connection times. Dispose removes those listener
 * delegates once, and only marks itself disposed when no plugin was given.
 */
using FenteNia.Adapter.CounterStrikeSharp.Commands;
using FenteNia.Adapter.CounterStrikeSharp.Game;
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;
using FenteNia.Core.Runtime.Game;

namespace FenteNia.Adapter.CounterStrikeSharp;

public sealed class CssRuntime : IFenteNiaRuntime
{
    /// <summary>
    /// Reported in Info together with the CounterStrikeSharp assembly version.
    /// </summary>
    public const string RuntimeName = "counterstrikesharp";

    // В автономных тестах нет живого плагина: все листенеры nullable и снимаются с учётом этого.
    private readonly global::CounterStrikeSharp.API.Core.BasePlugin? _plugin;
    /// <summary>
    /// The delegates are kept in fields so RemoveListener receives the same instances that were
    /// registered.
    /// </summary>
    private readonly global::CounterStrikeSharp.API.Core.Listeners.OnTick? _onTick;
    private readonly global::CounterStrikeSharp.API.Core.Listeners.OnClientPutInServer? _onPutInServer;
    private readonly global::CounterStrikeSharp.API.Core.Listeners.OnClientDisconnect? _onDisconnect;
    private int _disposed;

    public CssRuntime(global::CounterStrikeSharp.API.Core.BasePlugin plugin)
        : this(
            CssRuntimePaths.FromModuleDirectory(plugin.ModuleDirectory),
            new CssNativeServerApi(),
            new CssNativeCommandApi(plugin),
            new CssConnectionTimes(),
            CssApiVersion())
    {
        _plugin = plugin;
        // These run after the chained constructor has built FrameSource and ConnectionTimes, so
        // the method groups bind to existing objects.
        _onTick = FrameSource.Tick;
        _onPutInServer = OnPutInServer;
        _onDisconnect = ConnectionTimes.Left;
        plugin.RegisterListener(_onTick);
        plugin.RegisterListener(_onPutInServer);
        plugin.RegisterListener(_onDisconnect);
    }

    // internal: ICssServerApi/ICssCommandApi — внутренние seam-типы адаптера.
    internal CssRuntime(
        RuntimePaths paths,
        ICssServerApi server,
        ICssCommandApi commands,
        CssConnectionTimes connectionTimes,
        string version = "test",
        IRuntimeLogSink? log = null,
        ICssServerCommandApi? serverCommands = null)
    {
        Info = new RuntimeInfo(RuntimeName, version);
        Paths = paths;
        // Журнал по умолчанию не ходит в CSS-API.
        log ??= new CssLogSink();
        Log = log;
        ConnectionTimes = connectionTimes;
        // The frame source and the command registry report failures to the same sink as Log.
        FrameSource = new CssFrameSource(log);
        // The listeners and this reader share one ConnectionTimes instance, which lets snapshots
        // report connected time.
        State = new CssServerSnapshotReader(server, connectionTimes);
        Commands = new CssConsoleCommandRegistry(commands, log);
        // Without an injected API, server commands go to the live CounterStrikeSharp server, even
        // when the internal constructor is used.
        ServerCommands = new CssServerCommandExecutor(serverCommands ?? new CssNativeServerCommandApi());
    }

    internal CssConnectionTimes ConnectionTimes { get; }

    public RuntimeInfo Info { get; }

    public RuntimePaths Paths { get; }

    public IRuntimeLogSink Log { get; }

    public CssFrameSource FrameSource { get; }

    public IFrameSource Frames => FrameSource;

    public IGameStateReader State { get; }

    public IConsoleCommandRegistry Commands { get; }

    public IServerCommandExecutor ServerCommands { get; }

    public void Dispose()
    {
        // Only the first Dispose proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_plugin is null) return; // тест: CSS-слушателей не было
        // These are non-null here because the public constructor sets all three together with
        // _plugin.
        _plugin.RemoveListener(_onTick!);
        _plugin.RemoveListener(_onPutInServer!);
        _plugin.RemoveListener(_onDisconnect!);
    }

    private static string CssApiVersion() =>
        typeof(global::CounterStrikeSharp.API.Core.BasePlugin).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    /// <summary>
    /// UserId is null when no controller is found for the slot. Such an entry never matches a later
    /// Get, which requires a non-null UserId.
    /// </summary>
    private void OnPutInServer(int slot) =>
        ConnectionTimes.Entered(slot, global::CounterStrikeSharp.API.Utilities.GetPlayerFromSlot(slot)?.UserId);
}
