namespace FenteNia.Core.Config;

/// <summary>Итог чтения файла чёрного списка команд.</summary>
public sealed record CommandBlacklistLoadResult(
    string Path,
    CoreOptionsSource Source,
    CommandBlacklist Blacklist,
    System.Collections.Generic.IReadOnlyList<string> Errors,
    System.Collections.Generic.IReadOnlyList<string> Warnings);
