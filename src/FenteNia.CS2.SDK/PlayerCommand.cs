/*
 * Holds a player's command name with its arguments both as a list and as a single string.
 */
using System.Collections.Generic;

namespace FenteNia.CS2.SDK;


public sealed record PlayerCommand
{
    public required PlayerRef Player { get; init; }
    public required string Name { get; init; }
    public required IReadOnlyList<string> Arguments { get; init; }
    public required string ArgumentString { get; init; }
}
