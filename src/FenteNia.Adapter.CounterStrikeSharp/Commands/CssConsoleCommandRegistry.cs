/*
 * Bridges the core console-command registry onto an ICssCommandApi. Register wraps each definition
 * in a CssCommandHandler closure, hands it to the API, records it in a case-insensitive name map
 * and returns a disposable Registration. When the native side fires the closure, Invoke builds a
 * ConsoleCommandCall and runs the definition's handler, logging any exception instead of
 * rethrowing it. Disposing the registration first removes the map entry and then asks the API to
 * drop the handler stored at registration.
 */
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;

namespace FenteNia.Adapter.CounterStrikeSharp.Commands;

/// <summary>
/// seam: регистрация команд уходит за native CounterStrikeSharp; in-process тест не требует CSS.
/// </summary>
internal delegate void CssCommandHandler(bool fromServerConsole, IReadOnlyList<string> arguments);

internal interface ICssCommandApi
{
    void AddCommand(string name, string description, CssCommandHandler handler);

    void RemoveCommand(string name, CssCommandHandler handler);
}

internal sealed class CssConsoleCommandRegistry : IConsoleCommandRegistry
{
    private readonly ICssCommandApi _api;
    private readonly IRuntimeLogSink _log;
    /// <summary>
    /// Keys compare case-insensitively, so "Foo" and "foo" are the same command name, and
    /// registering either one twice throws.
    /// </summary>
    private readonly Dictionary<string, CssCommandHandler> _commands = new(StringComparer.OrdinalIgnoreCase);

    public CssConsoleCommandRegistry(ICssCommandApi api, IRuntimeLogSink log)
    {
        _api = api;
        _log = log;
    }

    internal IReadOnlyCollection<string> Registered => _commands.Keys;

    public IDisposable Register(ConsoleCommandDefinition command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The duplicate check runs before the API call, so a rejected duplicate never reaches
        // CounterStrikeSharp.
        if (_commands.ContainsKey(command.Name))
        {
            throw new ConsoleCommandRegistrationException($"command {command.Name} is already registered by FenteNia");
        }

        CssCommandHandler callback = (fromServerConsole, arguments) => Invoke(command, fromServerConsole, arguments);
        try
        {
            _api.AddCommand(command.Name, command.Description, callback);
        }
        catch (Exception ex)
        {
            // A failing AddCommand is rethrown carrying only the inner message. The name is not
            // recorded, so a later Register with the same name can retry.
            throw new ConsoleCommandRegistrationException($"CounterStrikeSharp AddCommand({command.Name}) failed: {ex.Message}");
        }

        // The command is recorded only after AddCommand succeeded, so Registered and the duplicate
        // check see only commands the API accepted.
        _commands[command.Name] = callback;
        return new Registration(this, command.Name, callback);
    }

    private void Invoke(ConsoleCommandDefinition command, bool fromServerConsole, IReadOnlyList<string> arguments)
    {
        try
        {
            command.Handler(new ConsoleCommandCall(command.Name, arguments, fromServerConsole));
        }
        catch (Exception ex) // команда — граница, как кадр: нативное исключение не должно рвать игровой цикл.
        {
            _log.Write(RuntimeLogLevel.Error, $"Console command {command.Name} failed: {ex}");
        }
    }

    private void Unregister(string name, CssCommandHandler handler)
    {
        // Removal happens only when the name still maps to this registration's handler. If the
        // name is absent or maps to a different handler, nothing is removed or unregistered.
        if (!_commands.TryGetValue(name, out var current) || current != handler) return;
        // The map entry goes before RemoveCommand is called, so the name is free for a new
        // Register even when the API call fails; that failure is only logged as a warning.
        _commands.Remove(name);
        try
        {
            _api.RemoveCommand(name, handler);
        }
        catch (Exception ex)
        {
            _log.Write(RuntimeLogLevel.Warning, $"CounterStrikeSharp RemoveCommand({name}) failed: {ex.Message}");
        }
    }

    private sealed class Registration(CssConsoleCommandRegistry owner, string name, CssCommandHandler handler) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Interlocked.Exchange makes disposal one-shot even across threads: only the first
            // Dispose reaches Unregister.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.Unregister(name, handler);
        }
    }
}
