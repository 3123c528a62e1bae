using System.Linq;

namespace FenteNia.Core.Config;

/// <summary>
/// Чёрный список серверных команд: ни одна из них не выполняется по запросу из чата —
/// ни голосованием за бота, ни через <c>/cmd</c>. Пустой список (файл есть, команд нет)
/// не запрещает ничего.
/// </summary>
public sealed class CommandBlacklist
{
    private readonly string[] _entries;
    private readonly string? _denyAllReason;

    private CommandBlacklist(string[] entries, string? denyAllReason)
    {
        _entries = entries;
        _denyAllReason = denyAllReason;
    }

    /// <summary>Запреты в порядке файла, обрезанные по краям, без повторов — для журнала и ошибок разбора.</summary>
    public System.Collections.Generic.IReadOnlyList<string> Entries => _entries;

    /// <summary>Файл не разобран: ни одна команда не выполняется.</summary>
    public bool IsDenyAll => _denyAllReason != null;

    /// <summary>Список из значений параметра <c>commands</c>: обрезка по краям, пустые записи выброшены, пустой список не запрещает ничего.</summary>
    public static CommandBlacklist FromEntries(System.Collections.Generic.IEnumerable<string> entries)
    {
        System.ArgumentNullException.ThrowIfNull(entries);

        var cleaned = new System.Collections.Generic.List<string>();
        // Duplicates are found without regard to case, and the first spelling is kept. This
        // matches the case-insensitive matching in IsBlocked.
        foreach (var entry in entries.Select(entry => entry.Trim()).Where(entry => entry.Length > 0))
            if (!cleaned.Contains(entry, System.StringComparer.OrdinalIgnoreCase))
                cleaned.Add(entry);

        return new(cleaned.ToArray(), denyAllReason: null);
    }

    /// <summary>Список, не разрешающий ни одной команды: файл нечитаем, некорректен или не удалось его создать.</summary>
    public static CommandBlacklist DenyAll(string reason) => new(System.Array.Empty<string>(), reason);

    /// <summary>
    /// Запрещена ли <c>command</c>: совпадение запрета с фрагментом команды без учёта регистра
    /// — запрет без аргументов запрещает команду со всеми аргументами. Причина —
    /// для журнала и ответа голосующему. Пустая команда не запрещена.
    /// </summary>
    public bool IsBlocked(string? command, out string reason)
    {
        // This is checked before the command text, so while the list is not loaded even an empty
        // or null command is blocked.
        if (_denyAllReason is { } denyReason)
        {
            reason = $"command blacklist is not loaded ({denyReason})";
            return true;
        }

        // Null is treated as empty. Entries are trimmed and non-empty, so empty text never
        // matches.
        var text = command ?? string.Empty;
        foreach (var entry in _entries)
        {
            // This is a substring match, so "meta" blocks any command whose text contains "meta".
            // An empty list blocks nothing.
            if (!text.Contains(entry, System.StringComparison.OrdinalIgnoreCase))
                continue;

            reason = $"blocked by '{entry}'";
            return true;
        }

        reason = string.Empty;
        return false;
    }
}
