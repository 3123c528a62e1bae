namespace FenteNia.Core.Config;

/// <summary>
/// Параметры Core, читаемые при старте: регистрационный токен, вывод диагностики,
/// явный адрес сервера и режим списка ботов.
/// </summary>
public sealed record CoreOptions
{
    /// <summary>Имя файла параметров рядом со сборкой FenteNia.Core.</summary>
    public const string FileName = "fentenia.jsonc";

    /// <summary>Значения по умолчанию: токен не задан (регистрации нет), диагностика выключена.</summary>
    public static CoreOptions Defaults { get; } = new();

    /// <summary>Регистрационный токен нашего бэкенда (Backend). <c>null</c> — регистрацию не выполняем.</summary>
    public string? RegistrationToken { get; init; }

    /// <summary>Выводить диагностику.</summary>
    public bool Debug { get; init; }

    /// <summary>
    /// Явный адрес сервера. <c>null</c> — не задан.
    /// </summary>
    public ServerAddress? Address { get; init; }

    /// <summary>
    /// Режим списка ботов (значение ключа <c>bots</c>).
    /// </summary>
    public BotsMode Bots { get; init; }

    /// <summary>Регистрационный токен задан и его можно передать бэкенду.</summary>
    public bool HasRegistrationToken => !System.String.IsNullOrEmpty(RegistrationToken);
}
