/*
 * Gathers host services behind one object: info, paths, logging, frame callbacks, game state,
 * console commands and server commands.
 */
using FenteNia.Core.Runtime.Commands;
using FenteNia.Core.Runtime.Game;

namespace FenteNia.Core.Runtime;

public interface IFenteNiaRuntime
{
    RuntimeInfo Info { get; }

    RuntimePaths Paths { get; }

    IRuntimeLogSink Log { get; }

    IFrameSource Frames { get; }

    IGameStateReader State { get; }

    IConsoleCommandRegistry Commands { get; }

    IServerCommandExecutor ServerCommands { get; }
}
