// Host stand-in for the CounterStrikeSharp plug-in: does the host's part and no more. It lays out
// <root>/plugins/FenteNia/, sets ModuleDirectory and calls Load(false); the JSON file's players join
// through OnClientPutInServer; OnTick fires every frame; server-console lines from stdin go to the
// registered commands with player null; every Server.ExecuteCommand line is printed; Unload(false)
// on `quit` or end of input. Usage: CounterStrikeSharpHost <server.json> [root folder] (example: stubs/server.json)
using System.Collections.Concurrent;
using System.Text.Json;
using CounterStrikeSharp.API;
using CounterStrikeSharp.API.Core;
using CounterStrikeSharp.API.Modules.Utils;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: CounterStrikeSharpHost <server.json> [root folder]");
    return 2;
}

using var file = JsonDocument.Parse(File.ReadAllText(args[0]));
var server = file.RootElement;
var root = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(".run", "counterstrikesharp"));
var moduleDirectory = Path.Combine(root, "plugins", "FenteNia");
Directory.CreateDirectory(moduleDirectory);

InMemoryServer.ConVars["hostname"] = server.GetProperty("hostname").GetString() ?? string.Empty;
InMemoryServer.ConVars["hostport"] = server.GetProperty("hostport").GetInt32().ToString();
InMemoryServer.MapName = server.GetProperty("map").GetString() ?? string.Empty;
InMemoryServer.MaxPlayers = server.GetProperty("slots").GetInt32();
InMemoryServer.CommandExecuted += line => Console.WriteLine($"[server] executed: {line}");

var plugin = new FenteNia.CounterStrikeSharp.FenteNiaPlugin { ModuleDirectory = moduleDirectory };
Console.WriteLine($"[host] plug-in folder {moduleDirectory}");
plugin.Load(false);

var slot = 0;
foreach (var entry in server.GetProperty("players").EnumerateArray())
{
    var player = new CCSPlayerController
    {
        PlayerName = entry.GetProperty("name").GetString() ?? string.Empty,
        Team = (CsTeam)entry.GetProperty("team").GetInt32(),
        IsBot = entry.GetProperty("bot").GetBoolean(),
        UserId = 100 + slot,
    };
    player.ActionTrackingServices.MatchStats.Kills = entry.GetProperty("kills").GetInt32();
    player.ActionTrackingServices.MatchStats.Deaths = entry.GetProperty("deaths").GetInt32();
    InMemoryServer.Players[slot] = player;
    var joined = slot++;
    InMemoryServer.Fire<Listeners.OnClientPutInServer>(listener => listener(joined));
}

var lines = new BlockingCollection<string?>();
new Thread(() =>
{
    while (Console.ReadLine() is { } line)
        lines.Add(line);
    lines.Add(null);
}) { IsBackground = true }.Start();

while (true)
{
    InMemoryServer.Fire<Listeners.OnTick>(listener => listener());
    if (!lines.TryTake(out var line, 15))
        continue;
    if (line is null || line.Trim() == "quit")
        break;
    if (!string.IsNullOrWhiteSpace(line) && !InMemoryServer.RunConsoleLine(line))
        Console.WriteLine($"[host] unknown command: {line.Trim()}");
}

plugin.Unload(false);
return 0;
