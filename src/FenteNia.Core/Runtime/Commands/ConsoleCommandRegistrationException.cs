/*
 * An exception type that takes only a message and passes it to Exception.
 */
namespace FenteNia.Core.Runtime.Commands;

public sealed class ConsoleCommandRegistrationException : Exception
{
    public ConsoleCommandRegistrationException(string message) : base(message)
    {
    }
}
