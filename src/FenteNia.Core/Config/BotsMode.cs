/*
 * Enum with three configuration values, and no behavior is attached to them here.
 */
namespace FenteNia.Core.Config;

public enum BotsMode
{
    Bots,
    Hidden,
    Players
}
