using System.Text.RegularExpressions;

namespace FenteNia.Core.Config;

/// <summary>
/// Адрес Backend-сервера, зашитый в FenteNia.Core при сборке. Источник — buildsettings.jsonc
/// рядом с csproj; csproj вкладывает его как встроенный ресурс.
/// При изменении нужно пересобрать Core — файл не перечитывается.
/// </summary>
public static partial class BuildSettings
{
    /// <summary>Имя встроенного ресурса с исходным JSONC. Строка должна совпадать с LogicalName в csproj.</summary>
    public const string ResourceName = "FenteNia.Core.buildsettings.jsonc";

    /// <summary>Корень API: хост плюс совместимая версия протокола (например <c>/api/v1/</c> после хоста).</summary>
    public static System.Uri ApiRoot { get; } = Load();

    /// <summary>
    /// Склейка <c>api_base_url</c> и <c>api_version</c> в корень API: хост, путь
    /// <c>api_base_url</c>, затем <c>api_version</c>. Версия задаётся одним способом —
    /// отдельным полем, чтобы её не указали в двух местах сразу. Ошибка — FormatException.
    /// </summary>
    public static System.Uri CombineApiRoot(string? apiBaseUrl, string? apiVersion)
    {
        // Null or blank input becomes empty and fails the regex. Surrounding slashes are dropped,
        // so "/v1/" is accepted as "v1".
        var version = apiVersion?.Trim().Trim('/') ?? string.Empty;
        if (!VersionRegex().IsMatch(version))
            throw new System.FormatException($"api_version '{apiVersion}' — ожидается сегмент вида v1, v2");

        // Relative URLs and any scheme other than https are rejected.
        if (!System.Uri.TryCreate(apiBaseUrl?.Trim(), System.UriKind.Absolute, out var baseUri)
            || baseUri.Scheme != System.Uri.UriSchemeHttps)
        {
            throw new System.FormatException($"api_base_url '{apiBaseUrl}' — ожидается абсолютный https URL");
        }

        if (!string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment))
            throw new System.FormatException($"api_base_url '{apiBaseUrl}' — без query и fragment");

        // «https://host/» и «https://host» — одно: завершающие слэши не важны.
        var path = baseUri.AbsolutePath.TrimEnd('/');
        // Repeated slashes collapse, so the segment taken next is the real last one: "/api//v1"
        // becomes "/api/v1".
        while (path.Contains("//", System.StringComparison.Ordinal))
            path = path.Replace("//", "/", System.StringComparison.Ordinal);
        var last = path[(path.LastIndexOf('/') + 1)..];
        if (VersionRegex().IsMatch(last))
            throw new System.FormatException(
                $"api_base_url '{apiBaseUrl}' уже содержит версию '{last}': версия задаётся только в api_version");

        return new System.Uri($"{baseUri.Scheme}://{baseUri.Authority}{path}/{version}/");
    }

    /// <summary>Корень API из текста файла (JSONC). Ошибка — FormatException.</summary>
    public static System.Uri Parse(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        var root = document.RootElement;
        return CombineApiRoot(ReadString(root, "api_base_url"), ReadString(root, "api_version"));
    }

    /// <summary>
    /// This runs as the static initializer of ApiRoot. Any exception here surfaces as
    /// TypeInitializationException on the first access to BuildSettings.
    /// </summary>
    private static System.Uri Load()
    {
        using var stream = typeof(BuildSettings).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new System.InvalidOperationException(
                $"FenteNia.Core собран без {ResourceName} (src/FenteNia.Core/buildsettings.jsonc).");
        using var reader = new System.IO.StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// A root that is not an object, or a missing or non-string property, gives null.
    /// CombineApiRoot then rejects it with FormatException.
    /// </summary>
    private static string? ReadString(System.Text.Json.JsonElement root, string name)
    {
        return root.ValueKind == System.Text.Json.JsonValueKind.Object
            && root.TryGetProperty(name, out var value)
            && value.ValueKind == System.Text.Json.JsonValueKind.String
                ? value.GetString()
                : null;
    }

    /// <summary>Сегмент версии: <c>v1</c>, <c>v2</c>.</summary>
    [GeneratedRegex("^v[0-9]+$")]
    private static partial Regex VersionRegex();
}
