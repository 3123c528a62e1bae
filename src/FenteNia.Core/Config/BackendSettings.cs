namespace FenteNia.Core.Config;

/// <summary>
/// Реквизиты Backend-сервера: корень API и интервалы опроса и кеша.
/// </summary>
public sealed record BackendSettings(
    System.Uri ApiRoot,
    System.TimeSpan PollInterval,
    System.TimeSpan CacheInterval)
{
    /// <summary>Интервал опроса по умолчанию.</summary>
    public static readonly System.TimeSpan DefaultPollInterval = System.TimeSpan.FromSeconds(3);

    /// <summary>Интервал кеша по умолчанию.</summary>
    public static readonly System.TimeSpan DefaultCacheInterval = System.TimeSpan.FromSeconds(30);

    /// <summary>
    /// Адрес из <see cref="BuildSettings"/> и оба интервала по умолчанию.
    /// </summary>
    public static BackendSettings Default => new(BuildSettings.ApiRoot, DefaultPollInterval, DefaultCacheInterval);
}
