using System.Globalization;
using System.IO;

using Microsoft.Data.Sqlite;

namespace FenteNia.Core.Backend.Identity;

/// <summary>Outcome of reading <c>fentenia.db</c>.</summary>
internal sealed record IdentityLoadResult(IdentityLoadStatus Status, IdentityState State, string? Error = null);

/// <summary>
/// Prepare goes offline only on Corrupt. Missing continues as an unregistered server with empty
/// state.
/// </summary>
internal enum IdentityLoadStatus
{
    /// <summary>The database has not been created yet.</summary>
    Missing,

    /// <summary>A state read from the database.</summary>
    Loaded,

    /// <summary>
    /// File exists but cannot be parsed. It is not treated as "not registered", so a new
    /// registration does not overwrite it.
    /// </summary>
    Corrupt
}

/// <summary>
/// SQLite-файл (<c>fentenia/fentenia.db</c> в data-директории пользователя), в котором Core
/// хранит выданный бэком <c>ServerId</c>, Token-ключ, URL API-корня и список
/// привязанных Chat-ов. И НИЧЕГО сверх этого — секретов никогда нет ни в коде,
/// ни в репозитории; файл живёт у пользователя в AppData.
/// </summary>
/// <remarks>
/// <para>
/// Схема файла: таблица <c>server_identity</c> — одна запись (<c>id = 1</c>):
/// <c>ServerId</c>, Token, URL API-корня и момент регистрации, единый <c>PRAGMA
/// user_version</c> <see cref="SchemaVersion"/> и таблица <c>chats</c> — строка на
/// каждый привязанный Chat: ChatId (ключ), человекочитаемый <c>alias</c>, актуальное имя
/// Chat-а и <c>platform</c>. Служебная таблица <c>core_meta</c> — ключ-значение для
/// прочего состояния Core: сейчас там живёт fingerprint уже обменянного токена
/// регистрации (переживает рестарт Core, не секрет: хэш уже использованного
/// токена).
/// </para>
/// <para>
/// Прагма открытия соединений: <c>Pooling = False</c> — одноразовые соединения чтения
/// (<see cref="Load"/>) и записи (<see cref="Save"/>) закрываются в конце каждой
/// операции, файловая блокировка SQLite освобождается не позднее этого момента.
/// </para>
/// <para>
/// Таблица <c>chats</c> осознанно НЕ связана с <c>server_identity</c> через SQLite
/// <c>FOREIGN KEY</c>: каждый <see cref="Save"/> в одной транзакции стирает обе таблицы
/// и пишет состояние заново — файл крошечный, а <c>CHECK (id = 1)</c> даёт
/// проверяемый контракт «не больше одной записи идентичности на файл».
/// </para>
/// </remarks>
internal sealed class IdentityStore
{
    /// <summary>Имя подпапки внутри data-директории пользователя, куда ложится файл.</summary>
    public const string DirectoryName = "fentenia";

    /// <summary>Имя файла идентичности (<c>fentenia/fentenia.db</c>).</summary>
    public const string FileName = "fentenia.db";

    /// <summary>
    /// Версия схемы файла идентичности. Файл с <c>user_version</c> 0 считается
    /// новым и получает схему; любая другая версия, кроме этой, —
    /// <see cref="IdentityLoadStatus.Corrupt"/>, а не разбор наугад.
    /// </summary>
    public const int SchemaVersion = 1;

    /// <summary>Ключ <c>core_meta</c>-строки — хэш использованного токена регистрации.</summary>
    private const string UsedTokenKey = "used_registration_token_sha256";

    /// <summary>
    /// Полный DDL-набор первой версии схемы. Идемпотентен (<c>IF NOT EXISTS</c>) —
    /// безопасен хоть для «чистого» создания, хоть внутри транзакции записи.
    /// </summary>
    private const string CreateSchemaSql =
        """
        CREATE TABLE IF NOT EXISTS server_identity (
            id            INTEGER PRIMARY KEY CHECK (id = 1),
            server_id     INTEGER NOT NULL,
            token         TEXT    NOT NULL,
            api_root      TEXT    NOT NULL,
            registered_at TEXT    NOT NULL
        );
        CREATE TABLE IF NOT EXISTS chats (
            chat_id   INTEGER PRIMARY KEY,
            alias     TEXT NOT NULL,
            chat_name TEXT NOT NULL,
            platform  TEXT NOT NULL
        );
        CREATE TABLE IF NOT EXISTS core_meta (
            key   TEXT PRIMARY KEY,
            value TEXT NOT NULL
        );
        """;

    /// <summary>
    /// Only the path is computed here. No directory or file is touched until Load or Save opens a
    /// connection. The result is always dataDirectory/fentenia/fentenia.db.
    /// </summary>
    public IdentityStore(string dataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        FilePath = Path.Combine(dataDirectory, DirectoryName, FileName);
    }

    /// <summary>Фактический путь файла идентичности (уже с подпапкой <see cref="DirectoryName"/>).</summary>
    public string FilePath { get; }

    /// <summary>
    /// Полностью читает файл идентичности; <see cref="IdentityLoadStatus.Missing"/>
    /// возвращается и тогда, когда файла нет вовсе («нет файла идентичности = первый
    /// запуск»), и когда в нём нет записи идентичности. Битая запись, битый SQLite-файл
    /// или неподдерживаемая версия схемы возвращаются как
    /// <see cref="IdentityLoadStatus.Corrupt"/> вместе с человекочитаемым описанием.
    /// </summary>
    public IdentityLoadResult Load()
    {
        try
        {
            // When no file exists, Open creates an empty one. SQLite reads a zero-length file as
            // an empty database with user_version 0, so a first run lands in case 0 rather than in
            // the catch below.
            using var connection = Open();
            var version = ReadUserVersion(connection);
            switch (version)
            {
                case 0:
                {
                    // Новый файл — как первый запуск: сразу доводим схему до состояния
                    // с user_version, чтобы следующая Save делала только INSERT/UPSERT.
                    using var transaction = connection.BeginTransaction();
                    // The schema and the version number are written in one transaction. If either
                    // step fails, neither is committed, and the next call sees version 0 again.
                    Execute(connection, transaction, CreateSchemaSql);
                    Execute(connection, transaction, $"PRAGMA user_version = {SchemaVersion};");
                    transaction.Commit();
                    return new IdentityLoadResult(IdentityLoadStatus.Missing, IdentityState.Empty);
                }

                case SchemaVersion:
                {
                    var state = ReadState(connection, out string? error);
                    // A null state means the identity row failed validation, and error carries the
                    // reason. Otherwise an empty server_identity table still counts as Missing.
                    return state is null
                        ? new IdentityLoadResult(IdentityLoadStatus.Corrupt, IdentityState.Empty, error)
                        : new IdentityLoadResult(
                            state.Identity is null ? IdentityLoadStatus.Missing : IdentityLoadStatus.Loaded,
                            state);
                }

                // An unknown version is reported, not read. The file is left unchanged so a build
                // that knows that version can still open it.
                default:
                {
                    return new IdentityLoadResult(
                        IdentityLoadStatus.Corrupt,
                        IdentityState.Empty,
                        $"unsupported schema version {version} (this build supports {SchemaVersion})");
                }
            }
        }
        catch (Exception exception)
            when (exception is SqliteException or IOException or UnauthorizedAccessException)
        {
            // Only SQLite and file-access failures become Corrupt; any other exception propagates.
            // Only the first line of the message is kept, so the description stays single-line.
            return new IdentityLoadResult(
                IdentityLoadStatus.Corrupt,
                IdentityState.Empty,
                $"cannot read database ({exception.GetType().Name}: {FirstLine(exception.Message)})");
        }
    }

    /// <summary>
    /// Сохраняет состояние атомарно в рамках одной транзакции: стирает прежнюю запись
    /// идентичности и список чатов и пишет новое состояние. <c>null</c> в
    /// <see cref="IdentityState.Identity"/> означает «Core не зарегистрирован» — тогда
    /// запись идентичности только удаляется, сам файл остаётся со схемой (удаление
    /// файла — <see cref="Delete"/>).
    /// </summary>
    public void Save(IdentityState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        using var connection = Open();
        // Any exception before Commit leaves the transaction uncommitted, and disposing it rolls
        // back. The file then keeps its previous contents in full.
        using var transaction = connection.BeginTransaction();

        // The version is read inside the same transaction, so the schema check and the writes see
        // one consistent state.
        if (ReadUserVersion(connection, transaction) == 0)
        {
            Execute(connection, transaction, CreateSchemaSql);
            Execute(connection, transaction, $"PRAGMA user_version = {SchemaVersion};");
        }

        // The whole state is rewritten instead of diffed, so chats removed from the state vanish
        // without extra bookkeeping. core_meta is not wiped here; its single key is handled below.
        Execute(connection, transaction, "DELETE FROM server_identity; DELETE FROM chats;");

        // Chats are stored only together with an identity. When Identity is null, the chats table
        // stays empty.
        if (state.Identity is { } identity)
        {
            using (var command = Command(
                       connection,
                       transaction,
                       "INSERT INTO server_identity (id, server_id, token, api_root, registered_at) " +
                       "VALUES (1, $server_id, $token, $api_root, $registered_at);"))
            {
                command.Parameters.AddWithValue("$server_id", identity.ServerId);
                command.Parameters.AddWithValue("$token", identity.Token);
                // AbsoluteUri is what ReadState parses back with UriKind.Absolute.
                command.Parameters.AddWithValue("$api_root", identity.ApiRoot.AbsoluteUri);
                // The "O" format keeps the offset and full tick precision, so RoundtripKind
                // parsing in ReadState restores the same value.
                command.Parameters.AddWithValue("$registered_at", identity.RegisteredAt.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }

            // A duplicate ChatId violates the primary key. The resulting SqliteException aborts
            // the whole save, not just this row.
            foreach (var chat in identity.Chats)
            {
                using var command = Command(
                    connection,
                    transaction,
                    "INSERT INTO chats (chat_id, alias, chat_name, platform) " +
                    "VALUES ($chat_id, $alias, $chat_name, $platform);");
                command.Parameters.AddWithValue("$chat_id", chat.ChatId);
                command.Parameters.AddWithValue("$alias", chat.Alias);
                command.Parameters.AddWithValue("$chat_name", chat.Name);
                command.Parameters.AddWithValue("$platform", chat.Platform);
                command.ExecuteNonQuery();
            }
        }

        // The upsert keeps exactly one row for the key. A null hash deletes the row, so the next
        // Load reports null.
        if (state.UsedRegistrationTokenSha256 is { } hash)
        {
            using var command = Command(
                connection,
                transaction,
                "INSERT INTO core_meta (key, value) VALUES ($key, $value) " +
                "ON CONFLICT(key) DO UPDATE SET value = excluded.value;");
            command.Parameters.AddWithValue("$key", UsedTokenKey);
            command.Parameters.AddWithValue("$value", hash);
            command.ExecuteNonQuery();
        }
        else
        {
            using var command = Command(connection, transaction, "DELETE FROM core_meta WHERE key = $key;");
            command.Parameters.AddWithValue("$key", UsedTokenKey);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    /// <summary>
    /// Удаляет сам файл и его SQLite-сайдкары (<c>-journal</c>, <c>-wal</c>, <c>-shm</c>).
    /// Возвращает <c>false</c>, если файла уже не было — то есть «нечего было сбрасывать».
    /// </summary>
    public bool Delete()
    {
        // Only the main file decides the return value. The side files are removed whether or not
        // it existed.
        bool wasPresent = File.Exists(FilePath);

        // Before any Load or Save the subfolder does not exist either: nothing to reset.
        if (!Directory.Exists(Path.GetDirectoryName(FilePath)))
        {
            return false;
        }

        var candidates = new[]
        {
            FilePath,
            FilePath + "-journal",
            FilePath + "-wal",
            FilePath + "-shm",
        };

        foreach (string path in candidates)
        {
            // File.Delete does not throw for a missing file, so absent side files are fine. Other
            // failures, such as access being denied, propagate.
            File.Delete(path);
        }

        return wasPresent;
    }

    /// <remarks>
    /// Создаёт подпапку и сам файл, если их ещё нет, и открывает одноразовое соединение.
    /// </remarks>
    private SqliteConnection Open()
    {
        string? directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Файл создаётся заранее: на Unix — с правами только владельца (в нём хранится
        // Token); CreateNew не перезаписывает файл, уже созданный другим процессом.
        if (!File.Exists(FilePath))
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // UnixCreateMode is not supported on Windows, so it is set only on other systems. It
            // limits the file to owner read/write.
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
            }

            try
            {
                using var fileStream = new FileStream(FilePath, options);
            }
            catch (IOException)
            {
                // Файл успел создать другой процесс — это не ошибка.
                if (!File.Exists(FilePath))
                {
                    // The exception is rethrown only if the file is still absent, that is, when
                    // creation failed for some reason other than a race.
                    throw;
                }
            }
        }

        // ReadWrite, not ReadWriteCreate: SQLite never creates the file itself. This is why the
        // file is created above, and why the permissions set there are the ones it keeps.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = SqliteOpenMode.ReadWrite,
            // Одноразовое соединение: Close/Dispose сразу освобождает файловую
            // блокировку; пул поверх этого не нужен.
            Pooling = false,
        };

        var connection = new SqliteConnection(builder.ToString());
        connection.Open();

        return connection;
    }

    private static IdentityState? ReadState(SqliteConnection connection, out string? error)
    {
        ServerIdentity? identity = null;

        using (var command = Command(
                   connection,
                   null,
                   "SELECT server_id, token, api_root, registered_at FROM server_identity WHERE id = 1;"))
        using (var reader = command.ExecuteReader())
        {
            // CHECK (id = 1) allows at most one row. If there is no row, identity stays null and
            // Load reports Missing.
            if (reader.Read())
            {
                long serverId = reader.GetInt64(0);
                string token = reader.GetString(1);
                string apiRootText = reader.GetString(2);
                string registeredAtText = reader.GetString(3);

                // A single bad field rejects the whole record. server_id must be positive, and
                // api_root must parse as an absolute URI.
                if (serverId <= 0
                    || string.IsNullOrWhiteSpace(token)
                    || !Uri.TryCreate(apiRootText, UriKind.Absolute, out Uri? apiRoot)
                    || !DateTimeOffset.TryParse(registeredAtText, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset registeredAt))
                {
                    error = "server_identity: server_id, token, api_root and registered_at are required";
                    return null;
                }

                // Chats are read only when an identity exists, which mirrors Save.
                identity = new ServerIdentity(serverId, token, apiRoot, registeredAt, ReadChats(connection));
            }
        }

        string? usedToken;
        using (var command = Command(connection, null, "SELECT value FROM core_meta WHERE key = $key;"))
        {
            command.Parameters.AddWithValue("$key", UsedTokenKey);
            // ExecuteScalar returns null when no row matches. The "as string" cast also maps a
            // non-text value to null.
            usedToken = command.ExecuteScalar() as string;
        }

        error = string.Empty;
        // A blank hash is treated the same as an absent one.
        return new IdentityState(identity, string.IsNullOrWhiteSpace(usedToken) ? null : usedToken);
    }

    private static List<ChatBinding> ReadChats(SqliteConnection connection)
    {
        var result = new List<ChatBinding>();

        // Because of ORDER BY, Load returns chats sorted by ChatId regardless of the order Save
        // wrote them in.
        using var command = Command(connection, null, "SELECT chat_id, alias, chat_name, platform FROM chats ORDER BY chat_id;");
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new ChatBinding(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3)));
        }

        return result;
    }

    private static long ReadUserVersion(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var command = Command(connection, transaction, "PRAGMA user_version;");
        return (long)command.ExecuteScalar()!;
    }

    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = Command(connection, transaction, sql);
        command.ExecuteNonQuery();
    }

    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }

    private static string FirstLine(string message)
    {
        // Example: "disk I/O error\r\ndetails" becomes "disk I/O error". Text with no line break
        // is returned whole.
        int end = message.IndexOfAny(['\r', '\n']);
        return end < 0 ? message : message[..end];
    }
}
