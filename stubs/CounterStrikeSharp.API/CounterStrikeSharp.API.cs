// Stand-in for CounterStrikeSharp's API, which no package registry serves: only the members that
// FenteNia calls, over an in-memory server (InMemoryServer) that a host stand-in fills and drives:
// it sets convars, map, slots and players, fires the listeners and runs server-console lines.
using System.Globalization;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Commands;

namespace CounterStrikeSharp.API
{
    /// <summary>The in-memory game server behind this stand-in's API; not part of the real API.</summary>
    public static class InMemoryServer
    {
        private static readonly object Gate = new();
        private static readonly List<Delegate> Listeners = [];
        private static readonly Dictionary<string, List<CommandInfo.CommandCallback>> Commands = new(StringComparer.OrdinalIgnoreCase);

        public static string MapName { get; set; } = string.Empty;

        public static int MaxPlayers { get; set; }

        public static Dictionary<string, string> ConVars { get; } = new(StringComparer.OrdinalIgnoreCase);

        public static Dictionary<int, CCSPlayerController> Players { get; } = [];

        /// <summary>Raised for every line Server.ExecuteCommand runs.</summary>
        public static event Action<string>? CommandExecuted;

        public static int ListenerCount
        {
            get { lock (Gate) return Listeners.Count; }
        }

        public static IReadOnlyList<string> CommandNames
        {
            get { lock (Gate) return Commands.Keys.ToList(); }
        }

        /// <summary>Calls every registered listener of type <typeparamref name="T"/>.</summary>
        public static void Fire<T>(Action<T> invoke) where T : Delegate
        {
            List<T> listeners;
            lock (Gate) listeners = Listeners.OfType<T>().ToList();
            foreach (var listener in listeners)
                invoke(listener);
        }

        /// <summary>A server-console line (player null); false when no command has that name.</summary>
        public static bool RunConsoleLine(string line)
        {
            var info = new CommandInfo(line);
            if (info.ArgCount == 0)
                return false;
            List<CommandInfo.CommandCallback> callbacks;
            lock (Gate)
            {
                if (!Commands.TryGetValue(info.GetArg(0), out var found))
                    return false;
                callbacks = found.ToList();
            }
            foreach (var callback in callbacks)
                callback(null, info);
            return true;
        }

        internal static void AddListener(Delegate listener)
        {
            lock (Gate) Listeners.Add(listener);
        }

        internal static void RemoveListener(Delegate listener)
        {
            lock (Gate) Listeners.Remove(listener);
        }

        internal static void AddCommand(string name, CommandInfo.CommandCallback callback)
        {
            lock (Gate)
            {
                if (!Commands.TryGetValue(name, out var callbacks))
                    Commands[name] = callbacks = [];
                callbacks.Add(callback);
            }
        }

        internal static void RemoveCommand(string name, CommandInfo.CommandCallback callback)
        {
            lock (Gate)
            {
                if (Commands.TryGetValue(name, out var callbacks) && callbacks.Remove(callback) && callbacks.Count == 0)
                    Commands.Remove(name);
            }
        }

        internal static void Execute(string command) => CommandExecuted?.Invoke(command);
    }

    public static class Server
    {
        public static string MapName => InMemoryServer.MapName;

        public static int MaxPlayers => InMemoryServer.MaxPlayers;

        /// <summary>
        /// Only raises CommandExecuted, so the line reaches no command registered through
        /// AddCommand; the real Server.ExecuteCommand hands the line to the game server's console,
        /// which runs it there.
        /// </summary>
        public static void ExecuteCommand(string command) => InMemoryServer.Execute(command);
    }

    public static class Utilities
    {
        public static CCSPlayerController? GetPlayerFromSlot(int slot)
            => InMemoryServer.Players.TryGetValue(slot, out var player) ? player : null;
    }
}

namespace CounterStrikeSharp.API.Core
{
    public abstract class BasePlugin
    {
        public abstract string ModuleName { get; }

        public abstract string ModuleVersion { get; }

        public virtual string ModuleAuthor => string.Empty;

        public virtual string ModuleDescription => string.Empty;

        /// <summary>The plug-in's folder, set by the loader before Load.</summary>
        public string ModuleDirectory { get; set; } = string.Empty;

        public virtual void Load(bool hotReload)
        {
        }

        public virtual void Unload(bool hotReload)
        {
        }

        /// <summary>
        /// The description is dropped here, while the real BasePlugin.AddCommand registers the
        /// command with its description.
        /// </summary>
        public void AddCommand(string name, string description, CommandInfo.CommandCallback handler)
            => InMemoryServer.AddCommand(name, handler);

        public void RemoveCommand(string name, CommandInfo.CommandCallback handler)
            => InMemoryServer.RemoveCommand(name, handler);

        public void RegisterListener<T>(T handler) where T : Delegate => InMemoryServer.AddListener(handler);

        public void RemoveListener<T>(T handler) where T : Delegate => InMemoryServer.RemoveListener(handler);
    }

    public static class Listeners
    {
        public delegate void OnTick();

        public delegate void OnClientPutInServer(int playerSlot);

        public delegate void OnClientDisconnect(int playerSlot);
    }

    public enum PlayerConnectedState
    {
        PlayerNeverConnected,
        PlayerConnected,
        PlayerDisconnected,
    }

    public sealed class CCSPlayerController
    {
        public bool IsValid { get; set; } = true;

        public PlayerConnectedState Connected { get; set; } = PlayerConnectedState.PlayerConnected;

        public bool IsHLTV { get; set; }

        public bool IsBot { get; set; }

        public string PlayerName { get; set; } = string.Empty;

        public Modules.Utils.CsTeam Team { get; set; }

        public PlayerActionTrackingServices ActionTrackingServices { get; } = new();

        public int? UserId { get; set; }
    }

    public sealed class PlayerActionTrackingServices
    {
        public PlayerMatchStats MatchStats { get; } = new();
    }

    public sealed class PlayerMatchStats
    {
        public int Kills { get; set; }

        public int Deaths { get; set; }
    }
}

namespace CounterStrikeSharp.API.Modules.Utils
{
    public enum CsTeam
    {
        None,
        Spectator,
        Terrorist,
        CounterTerrorist,
    }
}

namespace CounterStrikeSharp.API.Modules.Commands
{
    /// <summary>One console command line; argument 0 is the command name.</summary>
    public sealed class CommandInfo(string line)
    {
        public delegate void CommandCallback(CCSPlayerController? player, CommandInfo commandInfo);

        /// <summary>
        /// Splits on spaces alone, so a quoted argument that holds spaces becomes several
        /// arguments, unlike the game's command tokenizer, which keeps quoted text as one argument.
        /// </summary>
        private readonly string[] _arguments = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        public int ArgCount => _arguments.Length;

        public string GetArg(int index) => index >= 0 && index < _arguments.Length ? _arguments[index] : string.Empty;
    }
}

namespace CounterStrikeSharp.API.Modules.Cvars
{
    public sealed class ConVar
    {
        private ConVar(string name) => Name = name;

        public string Name { get; }

        public string StringValue => InMemoryServer.ConVars.TryGetValue(Name, out var value) ? value : string.Empty;

        public static ConVar? Find(string name) => InMemoryServer.ConVars.ContainsKey(name) ? new ConVar(name) : null;

        public T GetPrimitiveValue<T>() where T : unmanaged
        {
            try
            {
                return (T)Convert.ChangeType(StringValue, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
            {
                return default;
            }
        }
    }
}
