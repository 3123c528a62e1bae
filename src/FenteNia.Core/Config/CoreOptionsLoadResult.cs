namespace FenteNia.Core.Config;

/// <summary>
/// Результат загрузки <c>fentenia.jsonc</c>. Сервер стартует с любым исходом, кроме невалидного
/// файла: <see cref="CoreOptionsSource.Invalid"/> — отказ запуска с
/// перечнем ошибок.
/// </summary>
public sealed record CoreOptionsLoadResult(
    string                    Path,
    CoreOptionsSource         Source,
    CoreOptions               Options,
    IReadOnlyList<string>     Errors,
    IReadOnlyList<string>     Warnings,
    IReadOnlyList<string>     Secrets);
