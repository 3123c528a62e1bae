/*
 * Contract that runs one server command passed as a string.
 */
namespace FenteNia.Core.Runtime.Commands;

public interface IServerCommandExecutor
{
    void Execute(string command);
}
