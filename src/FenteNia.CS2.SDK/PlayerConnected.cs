/*
 * Core event carrying a snapshot of the player who connected.
 */
namespace FenteNia.CS2.SDK;

public sealed record PlayerConnected : FenteNiaEvent
{
    public required PlayerSnapshot Player { get; init; }
}
