/*
 * Loads the command blacklist file from a directory and turns its text into a
 * CommandBlacklistLoadResult, creating the file with the default text when it is absent. Load
 * handles existence, creation and reading, then hands the text to Parse, which checks the JSONC
 * shape and builds the list through FromEntries. Each failure path ends in a blacklist from
 * DenyAll, so a failure blocks every command rather than none.
 */
using System.Text;
using System.Text.Json;

namespace FenteNia.Core.Config;

/// <summary>
/// Чтение и создание <see cref="FileName">command_blacklist.jsonc</see>:
/// серверных команд, которые FenteNia не выполняет по запросу из чата ни голосованием, ни
/// через <c>/cmd</c>. Отсутствующий файл создаётся с содержимым по умолчанию и сразу
/// разбирается; неразбираемый или нечитаемый файл и отказ создать файл — запрет всех команд.
/// </summary>
public static class CommandBlacklistLoader
{
    /// <summary>Имя файла параметров рядом со сборкой FenteNia.Core.</summary>
    public const string FileName = "command_blacklist.jsonc";

    /// <summary>Читает файл из каталога и возвращает список запретов.</summary>
    public static CommandBlacklistLoadResult Load(string directory)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(directory);

        var path = System.IO.Path.Combine(directory, FileName);
        // Only a missing file is created; an existing file, even an empty or broken one, is read
        // and parsed and never overwritten.
        if (!System.IO.File.Exists(path))
        {
            // opened separates an IOException thrown while opening, which may be a race with
            // another run creating the file, from one thrown while writing this run's own file.
            bool opened = false;
            try
            {
                System.IO.Directory.CreateDirectory(directory);

                // Только новый файл: созданный параллельным запуском файл не перезаписывается.
                using var stream = new System.IO.FileStream(
                    path,
                    System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write,
                    System.IO.FileShare.None);
                // Set right after CreateNew succeeds, so a later IOException fails the first
                // filter and falls to the second catch as a creation failure.
                opened = true;
                using var writer = new System.IO.StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                writer.Write(DefaultFileContent());
                writer.Flush();
            }
            catch (System.IO.IOException) when (!opened && System.IO.File.Exists(path))
            {
                // Другой запуск создал файл раньше; дальше обычный разбор содержимого по умолчанию
                // (сбой записи в созданный здесь файл — не гонка).
            }
            catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
            {
                // Файл не создан — запрещаются все команды.
                var reason = $"не удалось создать файл по умолчанию: {exception.Message}";
                // Source CreateFailed tells this case apart from a broken existing file; nothing
                // was parsed.
                return new(path, CoreOptionsSource.CreateFailed, CommandBlacklist.DenyAll(reason), Errors: [reason], Warnings: []);
            }

            // Parses the in-memory default text rather than rereading the file, also after the
            // race branch; `with` only relabels Source.
            return Parse(path, DefaultFileContent()) with { Source = CoreOptionsSource.CreatedDefault };
        }

        string text;
        try
        {
            text = System.IO.File.ReadAllText(path);
        }
        catch (System.Exception exception) when (exception is System.IO.IOException or System.UnauthorizedAccessException)
        {
            // A read failure is reported like invalid content, so every command stays blocked.
            return Invalid(path, [$"не удалось прочитать файл: {exception.Message}"], warnings: []);
        }

        return Parse(path, text);
    }

    /// <summary>
    /// Разбирает текст файла: корень — объект с параметром <c>commands</c> — массивом строк-запретов. Неизвестный
    /// параметр — предупреждение и выполнение дальше; неверная структура или нетекстовая запись — ошибка.
    /// Финальная запятая в массиве допускается.
    /// </summary>
    public static CommandBlacklistLoadResult Parse(string path, string text)
    {
        // Whitespace-only text is rejected before JSON parsing, so it reports an empty file rather
        // than a JSON error.
        if (System.String.IsNullOrWhiteSpace(text))
            return Invalid(path, ["файл пустой"], warnings: []);

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(text, ParseOptions);
        }
        catch (JsonException exception)
        {
            var position = exception.LineNumber is { } line
                ? $" (строка {line + 1}, позиция {exception.BytePositionInLine + 1})"
                : string.Empty;
            return Invalid(path, [$"некорректный JSON{position}"], warnings: []);
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Invalid(path, ["корень файла должен быть JSON-объектом { \"commands\": [ … ] }"], warnings: []);

            var errors = new System.Collections.Generic.List<string>();
            var warnings = new System.Collections.Generic.List<string>();
            // entries stays null until a commands array is seen; null later means the key was
            // missing, while an empty list is valid and blocks nothing.
            System.Collections.Generic.List<string>? entries = null;

            // Properties come in file order; if commands appears twice, the later array replaces
            // the earlier entries, while errors from both accumulate.
            foreach (var property in root.EnumerateObject())
            {
                switch (property.Name)
                {
                    case "commands":
                        if (property.Value.ValueKind != JsonValueKind.Array)
                        {
                            errors.Add("commands: ожидается массив строк");
                            break;
                        }

                        entries = [];
                        var index = 0;
                        foreach (var item in property.Value.EnumerateArray())
                        {
                            // Non-strings and blank strings are reported with their zero-based
                            // index, so ["quit", 5] gives commands[1]; valid neighbours are
                            // collected but discarded, since any error makes the result Invalid.
                            if (item.ValueKind != JsonValueKind.String || System.String.IsNullOrWhiteSpace(item.GetString()))
                                errors.Add($"commands[{index}]: ожидается непустая строка");
                            else
                                entries.Add(item.GetString()!);

                            index++;
                        }

                        break;

                    default:
                        // An unknown key only warns, so a misspelled extra key does not block
                        // commands; the warnings are kept in Invalid results too.
                        warnings.Add($"неизвестный параметр '{property.Name}' проигнорирован");
                        break;
                }
            }

            // The missing-key error is added only when there are no other errors, so a non-array
            // commands reports just its own error.
            if (entries is null && errors.Count == 0)
                errors.Add("нет параметра 'commands'");

            // entries is non-null here because an error-free pass means commands was an array;
            // FromEntries then trims, drops blanks and removes case-insensitive duplicates.
            return errors.Count == 0
                ? new(path, CoreOptionsSource.Loaded, CommandBlacklist.FromEntries(entries!), Errors: [], warnings)
                : Invalid(path, errors, warnings);
        }
    }

    /// <summary>Файл параметров по умолчанию: список запретов с комментариями.</summary>
    public static string DefaultFileContent()
    {
        // Written as is on first run and parsed by Load to build the initial list; its comments
        // and trailing commas rely on ParseOptions.
        return
            "{\n" +
            "  // Серверные команды, которые FenteNia НИКОГДА не выполнит по запросу из чата.\n" +
            "  // Запись запрещает команду, если входит в неё без учёта регистра (как в FenteNia для CS:S):\n" +
            "  // \"rcon_password\" запрещает и \"rcon_password 123\", и \"echo 1; rcon_password 123\".\n" +
            "  // Файл заполняет администратор сервера; FenteNia его не перезаписывает.\n" +
            "  \"commands\": [\n" +
            "    // Пароли и название сервера (перенесено из CS:S).\n" +
            "    \"rcon_password\",\n" +
            "    \"sv_password\",\n" +
            "    \"hostname\",\n" +
            "    \"sv_rcon\",\n\n" +
            "    // Загрузчики плагинов CS2: выгрузка Plugify или Metamod отключила бы FenteNia.\n" +
            "    \"plg\",\n" +
            "    \"meta\",\n\n" +
            "    // Ключ сервера Steam (GSLT) и остановка сервера.\n" +
            "    \"sv_setsteamaccount\",\n" +
            "    \"quit\",\n" +
            "    \"exit\",\n" +
            "  ]\n" +
            "}\n";
    }

    /// <summary>
    /// The deny-all reason joins all errors with "; ", so the reason shown for a blocked command
    /// lists every parse error.
    /// </summary>
    private static CommandBlacklistLoadResult Invalid(string path, System.Collections.Generic.IReadOnlyList<string> errors, System.Collections.Generic.IReadOnlyList<string> warnings)
        => new(path, CoreOptionsSource.Invalid, CommandBlacklist.DenyAll(System.String.Join("; ", errors)), errors, warnings);

    private static readonly JsonDocumentOptions ParseOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}
