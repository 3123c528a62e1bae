using FenteNia.Core.Runtime;

namespace FenteNia.Adapter.Plugify;

/// <summary>
/// Plugin-side log sink: prefix with <c>[FenteNia]</c>, one serialized writer, all failures
/// swallowed.
/// </summary>
internal sealed class PlugifyLogSink : IRuntimeLogSink
{
    private readonly object _gate = new();

    public void Write(RuntimeLogLevel level, string message)
    {
        // Info and any level not named here get only the bare prefix.
        var line = level switch
        {
            RuntimeLogLevel.Warning => $"[FenteNia] WARN: {message}",
            RuntimeLogLevel.Error => $"[FenteNia] ERROR: {message}",
            RuntimeLogLevel.Debug => $"[FenteNia] DEBUG: {message}",
            _ => $"[FenteNia] {message}"
        };
        try
        {
            // Serializes writers so lines from concurrent callers don't interleave.
            lock (_gate)
            {
                Console.WriteLine(line);
            }
        }
        catch
        {
            // Never let diagnostics fail the caller.
        }
    }
}
