using System.Threading.Channels;
using FenteNia.Core.Runtime;

namespace FenteNia.Core.Common.Logging;

/// <summary>
/// Ежедневный файл логов. Запись отвязана от вызывающих потоков очередью: вызывающие
/// не ждут диска, а файл и каталог создаются лениво, при первой записи.
/// </summary>
internal sealed class FileLogSink
{
    private readonly string               _directory;
    private readonly IRuntimeLogSink      _fallback;
    private readonly Task                 _writer;
    /// <summary>
    /// Unbounded, so TryWrite never blocks callers. After CloseAsync completes the writer, TryWrite
    /// returns false and lines are dropped silently.
    /// </summary>
    private readonly Channel<Entry>       _queue = Channel.CreateUnbounded<Entry>();

    public FileLogSink(string directory, IRuntimeLogSink fallback)
    {
        _directory = directory;
        _fallback  = fallback;
        _writer    = Task.Run(WriteLoopAsync);
    }

    /// <summary>Кладёт строку в очередь; готовый текст собирает <see cref="CoreLog"/>.</summary>
    public void Write(DateTime timestamp, string line)
        => _queue.Writer.TryWrite(new Entry(timestamp, line));

    /// <summary>
    /// Останавливает приём и ждёт, пока файл не будет дописан, ограничено
    /// <paramref name="timeout"/> — служебное завершение не зависает на диске.
    /// </summary>
    public async Task CloseAsync(TimeSpan timeout)
    {
        // Completion lets ReadAllAsync end once the remaining queued entries are drained.
        _queue.Writer.TryComplete();

        try
        {
            // On timeout the loop keeps running in the background; only this wait stops.
            await _writer.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _fallback.Write(RuntimeLogLevel.Warning,
                            $"File log did not finish writing within {timeout.TotalMilliseconds:0} ms");
        }
    }

    /// <summary>Имя файла за день: <c>fentenia-yyyy-MM-dd.log</c>.</summary>
    public static string FileName(DateTime timestamp) => $"fentenia-{timestamp:yyyy-MM-dd}.log";

    private async Task WriteLoopAsync()
    {
        StreamWriter?   writer      = null;
        string?         currentPath = null;
        var             disabled    = false;

        try
        {
            await foreach (var entry in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // After a failure entries are still read, so the queue does not grow. They are
                // discarded, with no retry for the life of the sink.
                if (disabled)
                {
                    continue;
                }

                try
                {
                    var path = Path.Combine(_directory, FileName(entry.Timestamp));

                    // The day is taken per entry. A 23:59:59.999 entry goes to the old file, and
                    // the next one at 00:00:00 opens the new one.
                    if (path != currentPath)
                    {
                        writer?.Dispose();
                        writer = null;

                        Directory.CreateDirectory(_directory);
                        // Append keeps earlier lines of the same day across restarts.
                        // FileShare.Read lets the file be read while it is open.
                        writer = new StreamWriter(
                            new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read));
                        currentPath = path;
                    }

                    writer!.WriteLine(entry.Line);

                    // Flush, когда очередь опустела: при kill контейнера последние строки
                    // не остаются в буфере.
                    if (_queue.Reader.Count == 0)
                    {
                        writer.Flush();
                    }
                }
                catch (Exception ex)
                {
                    disabled = true;
                    writer?.Dispose();
                    writer = null;

                    _fallback.Write(RuntimeLogLevel.Warning,
                                    $"File log disabled ({_directory}): {ex.Message}");
                }
            }
        }
        finally
        {
            // Disposing also flushes anything written since the last Flush.
            writer?.Dispose();
        }
    }

    private readonly record struct Entry(DateTime Timestamp, string Line);
}
