/*
 * Sends server console commands from the core to CounterStrikeSharp. CssServerCommandExecutor
 * rejects blank text and forwards the rest through ICssServerCommandApi, whose native
 * implementation calls Server.ExecuteCommand.
 */
using FenteNia.Core.Runtime.Commands;

using CssCommands = global::CounterStrikeSharp.API.Server;

namespace FenteNia.Adapter.CounterStrikeSharp.Commands;

internal interface ICssServerCommandApi
{
    void ExecuteCommand(string command);
}

internal sealed class CssServerCommandExecutor : IServerCommandExecutor
{
    private readonly ICssServerCommandApi _api;

    public CssServerCommandExecutor(ICssServerCommandApi api) => _api = api;

    public void Execute(string command)
    {
        // Null, empty or whitespace-only text throws here, before anything reaches the server.
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        _api.ExecuteCommand(command);
    }
}

internal sealed class CssNativeServerCommandApi : ICssServerCommandApi
{
    public void ExecuteCommand(string command) => CssCommands.ExecuteCommand(command);
}
