/*
 * Builds the Plugify-backed runtime from the host plugin and a set of native addresses. It
 * resolves the plugin's directories to absolute paths and creates one log sink, shared by the
 * frame source and the command registry. It wraps the imports in the native adapters behind the
 * state reader, the command registry and the server-command executor. Unbound imports do not stop
 * construction: they are reported once as a warning, and only the calls that need them fail later.
 */
using FenteNia.Adapter.Plugify.Source2;
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;
using FenteNia.Core.Runtime.Game;
using Plugify;

namespace FenteNia.Adapter.Plugify;

/// <summary>
/// Source 2 runtime for Plugify. See <c>S2SdkImports</c> for the native entry points it needs.
/// </summary>
public sealed class S2Runtime : IFenteNiaRuntime
{
    public const string RuntimeName = "plugify";

    public S2Runtime(global::Plugify.Plugin plugin, S2SdkImports imports)
    {
        ArgumentNullException.ThrowIfNull(plugin);
        ArgumentNullException.ThrowIfNull(imports);

        Info = new RuntimeInfo(RuntimeName, PlugifyApiVersion());
        // Each directory must be non-blank or construction throws InvalidOperationException, and
        // relative paths are resolved against the process working directory.
        Paths = new RuntimePaths(
            FullPath(plugin.ConfigsDir, nameof(Plugin.ConfigsDir)),
            FullPath(plugin.DataDir, nameof(Plugin.DataDir)),
            FullPath(plugin.LogsDir, nameof(Plugin.LogsDir)));

        var log = new PlugifyLogSink();
        Log = log;
        FrameSource = new PlugifyFrameSource(log);
        State = new S2ServerSnapshotReader(new S2NativeServerApi(imports));
        Commands = new S2ConsoleCommandRegistry(new S2NativeCommandApi(imports), log);
        ServerCommands = new S2ServerCommandExecutor(new S2NativeServerCommandApi(imports));

        // Checked only after every component exists, so the single warning goes through the same
        // sink; an empty list logs nothing.
        var missing = imports.Missing();
        if (missing.Count > 0)
        {
            log.Write(RuntimeLogLevel.Warning, $"S2SDK imports are not bound: {string.Join(", ", missing)}");
        }
    }

    public RuntimeInfo Info { get; }
    public RuntimePaths Paths { get; }
    public IRuntimeLogSink Log { get; }

    /// <summary>Concrete type kept alongside the interface so the adapter can drive the tick.</summary>
    public PlugifyFrameSource FrameSource { get; }

    public IFrameSource Frames => FrameSource;
    public IGameStateReader State { get; }
    public IConsoleCommandRegistry Commands { get; }
    public IServerCommandExecutor ServerCommands { get; }

    private static string PlugifyApiVersion()
    {
        // Yields three version fields, e.g. 1.4.2, and falls back to unknown when the assembly
        // name carries no version.
        return typeof(Plugin).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    }

    private static string FullPath(string path, string source)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException($"Plugify не передал {source} для плагина.");
        }
        return Path.GetFullPath(path);
    }
}
