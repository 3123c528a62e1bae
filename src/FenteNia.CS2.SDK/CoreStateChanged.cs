/*
 * Core event reporting a changed core state through its State property.
 */
namespace FenteNia.CS2.SDK;

public sealed record CoreStateChanged : FenteNiaEvent
{
    public required CoreState State { get; init; }
}
