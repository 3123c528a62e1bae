using Plugify;

namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// <see cref="FenteNia.Core.Runtime.Commands.IServerCommandExecutor"/> in terms of the native
/// <c>ServerCommand</c> entry point: a single command-line argument, already a concrete string.
/// An unbound <see cref="S2SdkImports.ServerCommand"/> surfaces as
/// <see cref="S2ImportMissingException"/>.
/// </summary>
internal sealed class S2ServerCommandExecutor : FenteNia.Core.Runtime.Commands.IServerCommandExecutor
{
    private readonly IS2ServerCommandApi _api;

    public S2ServerCommandExecutor(IS2ServerCommandApi api)
    {
        _api = api;
    }

    public void Execute(string command)
    {
        // Null, empty or whitespace commands throw before the engine is reached. Other strings
        // pass through untrimmed.
        ArgumentException.ThrowIfNullOrWhiteSpace(command);
        _api.ServerCommand(command);
    }
}
