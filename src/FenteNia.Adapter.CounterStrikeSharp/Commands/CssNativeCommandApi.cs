/*
 * Implements ICssCommandApi on a live BasePlugin. AddCommand wraps the adapter handler in a
 * CommandInfo.CommandCallback, which flags calls with no player as server-console calls and drops
 * the command name from the arguments. It remembers that callback per handler, so RemoveCommand
 * can hand the same callback back to plugin.RemoveCommand.
 */
using global::CounterStrikeSharp.API.Core;
using global::CounterStrikeSharp.API.Modules.Commands;

namespace FenteNia.Adapter.CounterStrikeSharp.Commands;

/// <summary>
/// Серверная консоль приходит с player == null.
/// </summary>
internal sealed class CssNativeCommandApi(BasePlugin plugin) : ICssCommandApi
{
    /// <summary>
    /// Keyed by reference rather than delegate equality, so RemoveCommand finds only the very
    /// handler object that was passed to AddCommand.
    /// </summary>
    private readonly Dictionary<CssCommandHandler, CommandInfo.CommandCallback> _callbacks = new(ReferenceEqualityComparer.Instance);

    public void AddCommand(string name, string description, CssCommandHandler handler)
    {
        CommandInfo.CommandCallback callback = (player, info) =>
            handler(fromServerConsole: player is null, arguments: Arguments(info));
        plugin.AddCommand(name, description, callback);
        _callbacks[handler] = callback;
    }

    public void RemoveCommand(string name, CssCommandHandler handler)
    {
        if (_callbacks.Remove(handler, out var callback))
        {
            plugin.RemoveCommand(name, callback);
        }
    }

    private static string[] Arguments(CommandInfo info)
    {
        // ArgCount includes the command name at index 0. For example, "cmd a b" has ArgCount 3,
        // giving count 2 and the args GetArg(1) and GetArg(2). Max keeps the count from going
        // negative.
        var count = Math.Max(info.ArgCount - 1, 0);
        var args = new string[count];
        for (var i = 0; i < count; i++) args[i] = info.GetArg(i + 1);
        return args;
    }
}
