// Host stand-in for the Plugify plug-in: does the host's part and no more. It fills the s2sdk
// function-pointer table as a loader does, answers the engine natives from an in-memory server read
// from a JSON file, sets the plug-in's folders, calls OnPluginStart, OnPluginUpdate every frame,
// feeds server-console lines from stdin to the registered commands and calls OnPluginEnd on `quit`
// or end of input. Usage: PlugifyHost <server.json> [root folder] (example: stubs/server.json)
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using FenteNia.Adapter.Plugify.Source2;
using Plugify;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: PlugifyHost <server.json> [root folder]");
    return 2;
}

Natives.Server = JsonSerializer.Deserialize<ServerFile>(File.ReadAllText(args[0]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var root = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(".run", "plugify"));
Natives.Bind();

var plugin = new FenteNia.Plugify.FenteNiaPlugin
{
    ConfigsDir = Path.Combine(root, "configs"),
    DataDir = Path.Combine(root, "data"),
    LogsDir = Path.Combine(root, "logs"),
};
Console.WriteLine($"[host] plug-in folders under {root}");
plugin.OnPluginStart();

var lines = new BlockingCollection<string?>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line)
        lines.Add(line);
    lines.Add(null);
}) { IsBackground = true }.Start();

while (true)
{
    plugin.OnPluginUpdate(0.015f);
    if (!lines.TryTake(out var line, 15))
        continue;
    if (line is null || line.Trim() == "quit")
        break;
    Natives.RunConsoleLine(line);
}

plugin.OnPluginEnd();
return 0;

internal sealed record PlayerEntry(string Name, int Team, int Kills, int Deaths, bool Bot, float Connected);

internal sealed record ServerFile(string Hostname, int Hostport, string Map, int Slots, List<PlayerEntry> Players);

internal static unsafe class Natives
{
    public static ServerFile Server = null!;
    private static readonly long Started = Environment.TickCount64;
    internal static readonly ConcurrentDictionary<string, nint> Commands = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Fills the plug-in's s2sdk fields with this host's natives, as Plugify's loader does.</summary>
    public static void Bind()
    {
        var table = typeof(FenteNia.Plugify.FenteNiaPlugin).Assembly.GetType("s2sdk.s2sdk", throwOnError: true)!;
        void Set(string name, nint address) => table.GetField("__" + name, BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, address);
        Set("FindConVar", (nint)(delegate* unmanaged[Cdecl]<String192*, ulong>)&FindConVar);
        Set("GetConVarValue", (nint)(delegate* unmanaged[Cdecl]<ulong, String192>)&GetConVarValue);
        Set("GetCurrentMap", (nint)(delegate* unmanaged[Cdecl]<String192>)&GetCurrentMap);
        Set("GetMaxClients", (nint)(delegate* unmanaged[Cdecl]<int>)&GetMaxClients);
        Set("IsClientInGame", (nint)(delegate* unmanaged[Cdecl]<int, Bool8>)&IsClientInGame);
        Set("IsFakeClient", (nint)(delegate* unmanaged[Cdecl]<int, Bool8>)&IsFakeClient);
        Set("IsClientSourceTV", (nint)(delegate* unmanaged[Cdecl]<int, Bool8>)&IsClientSourceTV);
        Set("GetClientName", (nint)(delegate* unmanaged[Cdecl]<int, String192>)&GetClientName);
        Set("GetClientTeam", (nint)(delegate* unmanaged[Cdecl]<int, int>)&GetClientTeam);
        Set("GetClientKills", (nint)(delegate* unmanaged[Cdecl]<int, int>)&GetClientKills);
        Set("GetClientDeaths", (nint)(delegate* unmanaged[Cdecl]<int, int>)&GetClientDeaths);
        Set("GetClientTime", (nint)(delegate* unmanaged[Cdecl]<int, float>)&GetClientTime);
        Set("PlayerSlotToEntHandle", (nint)(delegate* unmanaged[Cdecl]<int, int>)&PlayerSlotToEntHandle);
        Set("ServerCommand", (nint)(delegate* unmanaged[Cdecl]<String192*, void>)&ServerCommand);
        Set("AddConsoleCommand", (nint)(delegate* unmanaged[Cdecl]<String192*, String192*, long, nint, byte, Bool8>)&AddConsoleCommand);
        Set("RemoveCommand", (nint)(delegate* unmanaged[Cdecl]<String192*, nint, Bool8>)&RemoveCommand);
    }

    /// <summary>A server-console line: a registered command gets it with caller -1.</summary>
    public static void RunConsoleLine(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return;
        if (!Commands.TryGetValue(parts[0], out var pointer))
        {
            Console.WriteLine($"[host] unknown command: {parts[0]}");
            return;
        }
        var callback = (S2ConCommandCallback)Marshal.GetDelegateForFunctionPointer(pointer, typeof(S2ConCommandCallback));
        callback(-1, 0, parts);
    }

    private static PlayerEntry? Player(int slot) => slot >= 0 && slot < Server.Players.Count ? Server.Players[slot] : null;

    private static string Text(String192* value) => NativeMethods.GetStringData(value);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static ulong FindConVar(String192* name) => Text(name) switch { "hostname" => 1, "hostport" => 2, _ => 0 };

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static String192 GetConVarValue(ulong handle)
        => NativeMethods.ConstructString(handle switch { 1 => Server.Hostname, 2 => Server.Hostport.ToString(), _ => string.Empty });

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static String192 GetCurrentMap() => NativeMethods.ConstructString(Server.Map);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int GetMaxClients() => Server.Slots;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static Bool8 IsClientInGame(int slot) => Player(slot) is not null;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static Bool8 IsFakeClient(int slot) => Player(slot)?.Bot ?? false;

    /// <summary>
    /// Always false in this stub, so no slot is ever treated as SourceTV, whereas the real native
    /// reports true for the server's SourceTV client.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static Bool8 IsClientSourceTV(int slot) => false;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static String192 GetClientName(int slot) => NativeMethods.ConstructString(Player(slot)?.Name ?? string.Empty);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int GetClientTeam(int slot) => Player(slot)?.Team ?? 0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int GetClientKills(int slot) => Player(slot)?.Kills ?? 0;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int GetClientDeaths(int slot) => Player(slot)?.Deaths ?? 0;

    /// <summary>
    /// Gives the JSON's Connected seconds plus the time since this host started, so every player's
    /// time grows in step; the real native gives each client's own connection time.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static float GetClientTime(int slot)
        => Player(slot) is { } player ? player.Connected + (Environment.TickCount64 - Started) / 1000f : 0f;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static int PlayerSlotToEntHandle(int slot) => Player(slot) is null ? -1 : 1000 + slot;

    /// <summary>
    /// Only prints the command text here, while the real native hands it to the server console to
    /// run.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static void ServerCommand(String192* command) => Console.WriteLine($"[server] executed: {Text(command)}");

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static Bool8 AddConsoleCommand(String192* name, String192* description, long flags, nint callback, byte mode)
        => Commands.TryAdd(Text(name), callback);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static Bool8 RemoveCommand(String192* name, nint callback)
        => Commands.TryGetValue(Text(name), out var owned) && owned == callback && Commands.TryRemove(Text(name), out _);
}
