/*
 * Core event carrying the name of the map that started.
 */
namespace FenteNia.CS2.SDK;

public sealed record MapStarted : FenteNiaEvent
{
    public required string Map { get; init; }
}
