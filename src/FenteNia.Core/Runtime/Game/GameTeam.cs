/*
 * Team values, where None means no team and Spectator sits beside the two playing sides.
 */
namespace FenteNia.Core.Runtime.Game;

public enum GameTeam
{
    None,
    Spectator,
    Terrorist,
    CounterTerrorist
}
