/*
 * Loads the server's JSONC settings file. If the file is missing, this writes the default template
 * and returns defaults; otherwise it reads the file and parses it. Parsing marks empty text,
 * malformed JSON (reported with a 1-based location) and a non-object root as Invalid. Root keys
 * are checked one by one, collecting every error, a warning per unknown key, and the token as a
 * secret to mask. Any error gives an Invalid result that carries default options but keeps the
 * warnings and secrets.
 */
using System.Text;
using System.Text.Json;

namespace FenteNia.Core.Config;

/// <summary>
/// Загрузка <c>fentenia.jsonc</c>. Формат — JSONC:
/// комментарии и завершающие запятые разрешены, невалидный файл = отказ запуска
/// с точным указанием строки. Отсутствующий файл создаётся с настройками
/// по умолчанию, и сервер стартует с ними.
/// </summary>
public static class CoreOptionsLoader
{
    /// <summary>Загружает <c>fentenia.jsonc</c> из <paramref name="configDirectory"/>.</summary>
    public static CoreOptionsLoadResult Load(string configDirectory)
    {
        // A null, empty or whitespace-only directory throws before any file access.
        ArgumentException.ThrowIfNullOrWhiteSpace(configDirectory);

        var path = Path.Combine(configDirectory, CoreOptions.FileName);

        if (!File.Exists(path))
        {
            // Marks that this call created the file, so a later write failure is not mistaken for
            // another process winning the creation race.
            bool opened = false;
            try
            {
                Directory.CreateDirectory(configDirectory);

                // CreateNew атомарен: два одновременных запуска не затрут файл друг друга.
                using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                opened = true;
                using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                writer.Write(DefaultFileContent());

                // The options come from CoreOptions.Defaults, not from parsing the template just
                // written.
                return new CoreOptionsLoadResult(path, CoreOptionsSource.CreatedDefault, CoreOptions.Defaults, [], [], []);
            }
            catch (IOException) when (!opened && File.Exists(path))
            {
                // Гонка: файл успели создать параллельно — читаем то, что получилось
                // (сбой записи в созданный здесь файл — не гонка).
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Other creation failures, including a failed write after the file was opened,
                // give CreateFailed with defaults and the error message.
                return new CoreOptionsLoadResult(path, CoreOptionsSource.CreateFailed, CoreOptions.Defaults,
                                                 [$"не удалось создать файл по умолчанию: {ex.Message}"], [], []);
            }
        }

        string text;

        try
        {
            // Reached when the file already existed or another start created it first. Unlike a
            // creation failure, a read failure here is Invalid.
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Invalid(path, [$"не удалось прочитать файл: {ex.Message}"], [], []);
        }

        return Parse(path, text);
    }

    /// <summary>Разбор текста <c>fentenia.jsonc</c> (выделен для тестов без файловой системы).</summary>
    public static CoreOptionsLoadResult Parse(string path, string text)
    {
        // Whitespace-only text counts as empty.
        if (string.IsNullOrWhiteSpace(text))
        {
            return Invalid(path, ["файл пустой"], [], []);
        }

        JsonDocument document;

        try
        {
            document = JsonDocument.Parse(text, ParseOptions);
        }
        catch (JsonException ex)
        {
            var position = ex.LineNumber is { } line
                ? $" (строка {line + 1}, позиция {ex.BytePositionInLine + 1})"
                : string.Empty;

            return Invalid(path, [$"некорректный JSON{position}"], [], []);
        }

        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return Invalid(path, ["корень файла должен быть JSON-объектом { … }"], [], []);
            }

            var errors   = new List<string>();
            var warnings = new List<string>();
            var secrets  = new List<string>();

            var options = ReadRoot(document.RootElement, errors, warnings, secrets);

            // If any key failed, the values read so far are dropped. Warnings and secrets are
            // still returned, so a token from a rejected file can still be masked.
            return errors.Count == 0
                ? new CoreOptionsLoadResult(path, CoreOptionsSource.Loaded, options, [], warnings, secrets)
                : Invalid(path, errors, warnings, secrets);
        }
    }

    /// <summary>
    /// Шаблон нового <c>fentenia.jsonc</c> — вид, который сервер создаёт при отсутствии
    /// файла.
    /// </summary>
    public static string DefaultFileContent()
    {
        // In this raw literal, indentation up to the closing quotes is stripped. The blank line
        // before them leaves the text ending in a single newline.
        return """
               {
                 // Временный токен из команды /регсервер <alias>.
                 "registration_token": "",

                 // Подробное логирование.
                 "debug": false,

                 // Необязательно. Явный публичный адрес сервера,
                 // если автоматическое определение не подходит.
                 // Формат: "203.0.113.10:27015"
                 "address": null,

                 // Боты в списке игроков ответа на статус сервера (!1):
                 //   "bots"    — отдельной группой 🤖 после игроков;
                 //   "hidden"  — ботов в списке нет;
                 //   "players" — в группах команд 🔥/🧊/🐢, как обычные игроки.
                 // Числа статуса от режима не зависят: «👥 люди+боты / слоты (ботов: N)».
                 "bots": "bots"
               }

               """;
    }

    /// <summary>
    /// Корень: ошибка ключа НЕ роняет проверку остальных — все ошибки разом в отказ.
    /// </summary>
    private static CoreOptions ReadRoot(
        JsonElement root, List<string> errors, List<string> warnings, List<string> secrets)
    {
        // Starting from defaults means absent keys keep their default values, and each recognised
        // key replaces one property through a with-expression.
        var result = CoreOptions.Defaults;

        foreach (var property in root.EnumerateObject())
        {
            var key = property.Name;
            var value = property.Value;
            switch (key)
            {
                case "registration_token":
                    if (value.ValueKind == JsonValueKind.Null)
                    {
                        result = result with { RegistrationToken = null };
                    }
                    else if (value.ValueKind == JsonValueKind.String)
                    {
                        // The token is trimmed, so "  abc  " is stored and registered as "abc". A
                        // whitespace-only token becomes null and is not registered as a secret.
                        var token = value.GetString()!.Trim();

                        if (token.Length > 0)
                        {
                            secrets.Add(token);
                        }

                        result = result with { RegistrationToken = token.Length > 0 ? token : null };
                    }
                    else
                    {
                        errors.Add("registration_token: ожидается строка");
                    }

                    // Each handled key ends with continue, skipping the unknown-key warning below.
                    // Only keys that match no case fall through to it.
                    continue;

                case "debug":
                    if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        result = result with { Debug = value.GetBoolean() };
                    }
                    else
                    {
                        errors.Add("debug: ожидается true или false");
                    }

                    continue;

                case "address":
                    // null, "" and "   " all mean automatic detection, not an error.
                    if (value.ValueKind == JsonValueKind.Null
                        || (value.ValueKind == JsonValueKind.String
                            && string.IsNullOrWhiteSpace(value.GetString())))
                    {
                        result = result with { Address = null };
                        continue; // пусто → автоопределение
                    }

                    if (value.ValueKind != JsonValueKind.String)
                    {
                        errors.Add("address: ожидается строка \"IPv4:порт\" или null");
                        continue;
                    }

                    if (ServerAddress.TryParse(value.GetString()!, out var address, out var reason))
                    {
                        result = result with { Address = address };
                    }
                    else
                    {
                        errors.Add($"address: {reason}");
                    }

                    continue;

                case "bots":
                    // A non-string value fails the same way as an unknown string. Surrounding
                    // spaces are trimmed before the lookup.
                    if (value.ValueKind == JsonValueKind.String
                        && BotsModeRules.ConfigValues.TryGetValue(value.GetString()!.Trim(), out var bots))
                    {
                        result = result with { Bots = bots };
                    }
                    else
                    {
                        errors.Add("bots: ожидается \"bots\", \"hidden\" или \"players\"");
                    }

                    continue;
            }

            // Key names are matched exactly, so "Debug" lands here and only produces a warning.
            warnings.Add($"неизвестный параметр '{property.Name}' проигнорирован");
        }

        return result;
    }

    /// <summary>Параметры парсинга JSONC: комментарии пропускаются, завершающие запятые разрешены.</summary>
    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling     = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>
    /// Every Invalid result carries CoreOptions.Defaults, never options that were partly read.
    /// </summary>
    private static CoreOptionsLoadResult Invalid(
        string path, IReadOnlyList<string> errors, IReadOnlyList<string> warnings, IReadOnlyList<string> secrets)
        => new(path, CoreOptionsSource.Invalid, CoreOptions.Defaults, errors, warnings, secrets);
}
