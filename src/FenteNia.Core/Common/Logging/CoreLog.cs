/*
 * Sends each log message through secret masking, then to the runtime sink and, if a logs directory
 * was given, to a daily file sink as a timestamped line with a level label. Debug messages are
 * dropped unless the debug flag is on, and that flag can be changed while other threads are
 * writing. Errors add the exception text after a newline.
 */
using FenteNia.Core.Runtime;

namespace FenteNia.Core.Common.Logging;

/// <summary>
/// Настоящий <see cref="ICoreLog"/>: маскирует секреты, пишет в stdout контейнера
/// (<see cref="IRuntimeLogSink"/>) и в ежедневный файл (здесь и только здесь).
/// <see cref="IsDebug"/> меняется на лету — поэтому флаг <c>volatile</c>.
/// </summary>
internal sealed class CoreLog : ICoreLog
{
    private readonly IRuntimeLogSink _runtime;
    private readonly FileLogSink?    _file;
    private readonly SecretMasker    _masker;

    private volatile bool _debug;

    public CoreLog(IRuntimeLogSink runtime, string? logsDirectory, SecretMasker masker, bool debug)
    {
        _runtime = runtime;
        _masker  = masker;
        IsDebug  = debug;
        // With no directory there is no file output, and every message goes only to the runtime
        // sink. The file sink also reports its own failures through the runtime sink.
        _file    = logsDirectory is null ? null : new FileLogSink(logsDirectory, runtime);
    }

    /// <inheritdoc />
    public bool IsDebug { get => _debug; set => _debug = value; }

    /// <inheritdoc />
    public void Debug(string message) => Write(RuntimeLogLevel.Debug, message);

    /// <inheritdoc />
    public void Info(string message) => Write(RuntimeLogLevel.Info, message);

    /// <inheritdoc />
    public void Warn(string message) => Write(RuntimeLogLevel.Warning, message);

    /// <inheritdoc />
    public void Error(string message, Exception? exception = null)
        => Write(RuntimeLogLevel.Error,
                 exception is null ? message : $"{message}{Environment.NewLine}{exception}");

    /// <summary>Дожимает очередь файла (ограничено таймаутом выключения).</summary>
    public Task CloseAsync(TimeSpan timeout)
        => _file is null ? Task.CompletedTask : _file.CloseAsync(timeout);

    private void Write(RuntimeLogLevel level, string message)
    {
        if (level == RuntimeLogLevel.Debug && !IsDebug)
        {
            return;
        }

        // Masking runs once, before either sink, so stdout and the file both get the same scrubbed
        // text.
        var scrubbed = _masker.Scrub(message);

        _runtime.Write(level, scrubbed);

        // The same local timestamp picks the daily file name in FileLogSink and stamps the line. A
        // message at 23:59:59.999 therefore lands in that day's file.
        var now = DateTime.Now;
        _file?.Write(now, $"{now:yyyy-MM-dd HH:mm:ss.fff} [{Label(level)}] {scrubbed}");
    }

    /// <summary>
    /// Any level outside the four known ones is labelled with its enum name in upper case.
    /// </summary>
    private static string Label(RuntimeLogLevel level) => level switch
    {
        RuntimeLogLevel.Debug   => "DEBUG",
        RuntimeLogLevel.Info    => "INFO",
        RuntimeLogLevel.Warning => "WARN",
        RuntimeLogLevel.Error   => "ERROR",
        _                       => level.ToString().ToUpperInvariant(),
    };
}
