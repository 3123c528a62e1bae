/*
 * Core event carrying a snapshot of the player who disconnected.
 */
namespace FenteNia.CS2.SDK;

public sealed record PlayerDisconnected : FenteNiaEvent
{
    public required PlayerSnapshot Player { get; init; }
}
