/*
 * Translates the bots key between strings and BotsMode: ConfigValues reads with case-sensitive
 * ordinal lookup, and ToConfigValue writes the value back.
 */
namespace FenteNia.Core.Config;

/// <summary>Значения ключа <c>bots</c> (<see cref="CoreOptions.Bots"/>).</summary>
public static class BotsModeRules
{
    /// <summary>Значения ключа и годные им режимы.</summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, BotsMode> ConfigValues =
        new System.Collections.Generic.Dictionary<string, BotsMode>(System.StringComparer.Ordinal)
        {
            ["bots"] = BotsMode.Bots,
            ["hidden"] = BotsMode.Hidden,
            ["players"] = BotsMode.Players,
        };

    /// <summary>
    /// Modes other than Hidden and Players, including undefined enum values, fall to "bots".
    /// </summary>
    public static string ToConfigValue(this BotsMode mode) => mode switch
    {
        BotsMode.Hidden => "hidden",
        BotsMode.Players => "players",
        _ => "bots",
    };
}
