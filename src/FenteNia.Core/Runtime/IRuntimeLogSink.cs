/*
 * Log sink that takes a message together with one of four levels.
 */
namespace FenteNia.Core.Runtime;

public interface IRuntimeLogSink
{
    void Write(RuntimeLogLevel level, string message);
}

public enum RuntimeLogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
