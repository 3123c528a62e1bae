/*
 * Register returns an IDisposable, which the caller holds for that registration.
 */
namespace FenteNia.Core.Runtime.Commands;

public interface IConsoleCommandRegistry
{
    IDisposable Register(ConsoleCommandDefinition command);
}
