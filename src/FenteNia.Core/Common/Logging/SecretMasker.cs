namespace FenteNia.Core.Common.Logging;

/// <summary>
/// Маскирует зарегистрированные секреты в любом выводе.
/// Вывод: <c>ab***yz</c>; значения не длиннее 4 символов — целиком <c>***</c>.
/// </summary>
public sealed class SecretMasker
{
    private readonly object _gate = new();

    // Копия-на-запись: Scrub работает без блокировки по горячей копии, при регистрации меняется
    // только её ссылка. По длине убыванию, чтобы длинный секрет нашёлся раньше своего
    // префикса.
    private string[] _secrets = [];

    /// <summary>Маска секрета.</summary>
    public static string Mask(string? secret)
        => string.IsNullOrEmpty(secret) || secret.Length <= 4
            ? "***"
            : string.Concat(secret.AsSpan(0, 2), "***", secret.AsSpan(secret.Length - 2));

    /// <summary>Регистрирует секрет; пустые и дубликаты игнорируются.</summary>
    public void Register(string? secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            return;
        }

        // Замена ссылки под lock с проверкой на дубль: два конкурентных вызова не выпускают
        // два эквивалентных массива подряд.
        lock (_gate)
        {
            // Ordinal comparison, so secrets differing only in case are both registered.
            if (_secrets.Contains(secret, StringComparer.Ordinal))
            {
                return;
            }

            // OrderByDescending is stable, so secrets of equal length keep their registration
            // order.
            _secrets = _secrets.Append(secret).OrderByDescending(value => value.Length).ToArray();
        }
    }

    /// <summary>Возвращает <paramref name="message"/> с замаскированными секретами.</summary>
    public string Scrub(string message)
    {
        // Горячий путь: читается без блокировки, а при регистрации меняется только ссылка.
        foreach (var secret in Volatile.Read(ref _secrets))
        {
            // Checking Contains first avoids building the mask when the secret is absent. Once a
            // longer secret is replaced, a shorter secret inside it no longer matches.
            if (message.Contains(secret, StringComparison.Ordinal))
            {
                message = message.Replace(secret, Mask(secret), StringComparison.Ordinal);
            }
        }

        return message;
    }
}
