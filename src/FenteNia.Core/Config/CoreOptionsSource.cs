/*
 * Enum saying how options were obtained: loaded, created as default, invalid, or creation failed.
 */
namespace FenteNia.Core.Config;

public enum CoreOptionsSource
{
    CreatedDefault,
    Loaded,
    Invalid,
    CreateFailed
}
