/*
 * An immutable record holding a command name, its arguments and a server-console flag.
 */
namespace FenteNia.Core.Runtime.Commands;

public sealed record ConsoleCommandCall(
    string Name,
    IReadOnlyList<string> Arguments,
    bool FromServerConsole);
