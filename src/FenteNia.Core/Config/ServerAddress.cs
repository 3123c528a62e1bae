using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace FenteNia.Core.Config;

/// <summary>
/// Публичный адрес сервера: IPv4 + UDP-порт (A2S). Только IPv4.
/// </summary>
public sealed record ServerAddress
{
    /// <summary>Минимальный принимаемый порт.</summary>
    public const int MinPort = 1000;

    /// <summary>Максимальный UDP-порт.</summary>
    public const int MaxPort = 65535;

    /// <summary>
    /// A private constructor means every instance has passed TryParse validation.
    /// </summary>
    private ServerAddress(IPAddress ip, int port)
    {
        Ip   = ip;
        Port = port;
    }

    /// <summary>IPv4-адрес.</summary>
    public IPAddress Ip { get; }

    /// <summary>UDP-порт.</summary>
    public int Port { get; }

    /// <summary>
    /// Разбор строки вида <c>IP:порт</c> (<c>203.0.113.10:27015</c>). Порт принимается только
    /// в строгой десятичной записи без знака, пробелов и экспоненты; адрес — IPv4 ровно
    /// из четырёх частей.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out ServerAddress? address, out string error)
    {
        address = null;
        // Null becomes empty and fails the separator check below.
        var value = text?.Trim() ?? string.Empty;

        var separator = value.LastIndexOf(':');

        // Должен быть ровно один разделитель: ipv6 и хвосты отсекаются уже здесь.
        if (separator <= 0 || separator == value.Length - 1 || value.IndexOf(':') != separator)
        {
            error = $"'{value}' — ожидается IPv4:порт, например \"203.0.113.10:27015\"";
            return false;
        }

        var host = value[..separator];

        if (!IPAddress.TryParse(host, out var ip))
        {
            error = $"'{host}' — не IPv4-адрес";
            return false;
        }

        if (ip.AddressFamily != AddressFamily.InterNetwork || host.Count(c => c == '.') != 3)
        {
            // Сокращённые формы вроде "127.1" в конфиге не принимаются.
            error = $"'{host}' — не IPv4-адрес";
            return false;
        }

        // NumberStyles.None rejects "+27015", " 27015" and "27e3". Overflow such as "99999999999"
        // also fails, and so does a low port like 80.
        if (!int.TryParse(
                value[(separator + 1)..],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var port) || port is < MinPort or > MaxPort)
        {
            // Non-numeric and overflowing ports also get this range message.
            error = $"порт '{value[(separator + 1)..]}' вне диапазона {MinPort}–{MaxPort}";
            return false;
        }

        address = new ServerAddress(ip, port);
        error   = string.Empty;
        return true;
    }

    /// <summary>Разбор с исключением <see cref="FormatException"/>.</summary>
    public static ServerAddress Parse(string? text)
        => TryParse(text, out var address, out var error)
            ? address
            : throw new FormatException(error);

    /// <summary>Адрес в формате конфига: <c>IP:порт</c>.</summary>
    public override string ToString() => $"{Ip}:{Port}";
}
