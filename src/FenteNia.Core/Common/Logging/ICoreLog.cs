/*
 * Logging contract with four levels, where Error may also take an exception.
 */
namespace FenteNia.Core.Common.Logging;

public interface ICoreLog
{
    bool IsDebug { get; }

    void Debug(string message);

    void Info(string message);

    void Warn(string message);

    void Error(string message, Exception? exception = null);
}
