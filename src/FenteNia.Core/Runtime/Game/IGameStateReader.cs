/*
 * Reads server and status snapshots from game state each time it is called.
 */
namespace FenteNia.Core.Runtime.Game;

public interface IGameStateReader
{
    GameServerSnapshot ReadServer();

    GameStatusSnapshot ReadStatus();
}
