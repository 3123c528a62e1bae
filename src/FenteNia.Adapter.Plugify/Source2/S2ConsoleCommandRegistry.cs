using System.Runtime.InteropServices;
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;

namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// <see cref="IConsoleCommandRegistry"/> over <c>AddConsoleCommand</c>, behind
/// <see cref="IS2CommandApi"/> so this class can be driven without the engine.
/// </summary>
internal sealed class S2ConsoleCommandRegistry : IConsoleCommandRegistry
{
    /// <summary>Result handed back to the engine once FenteNia has handled the command.</summary>
    internal const int Handled = 2;

    private readonly IS2CommandApi _api;
    private readonly IRuntimeLogSink _log;

    /// <summary>
    /// Keyed case-insensitively by name. Holding the delegate keeps it alive while the command
    /// is registered, and lets <c>RemoveCommand</c> be handed the same callback again.
    /// </summary>
    private readonly Dictionary<string, S2ConCommandCallback> _commands =
        new(StringComparer.OrdinalIgnoreCase);

    public S2ConsoleCommandRegistry(IS2CommandApi api, IRuntimeLogSink log)
    {
        _api = api;
        _log = log;
    }

    internal IReadOnlyCollection<string> Registered => _commands.Keys;

    public IDisposable Register(ConsoleCommandDefinition command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Checked before any native call, ignoring case, so a duplicate FenteNia name throws without
        // touching the engine.
        if (_commands.ContainsKey(command.Name))
        {
            throw new ConsoleCommandRegistrationException(
                $"command {command.Name} is already registered by FenteNia");
        }

        // The engine's context argument is discarded.
        var callback = new S2ConCommandCallback((caller, _, arguments) => Invoke(command, caller, arguments));
        bool added;
        try
        {
            // Flags of 0 register a plain command.
            added = _api.AddConsoleCommand(command.Name, command.Description, 0, callback);
        }
        catch (S2ImportMissingException exception)
        {
            // An unbound AddConsoleCommand surfaces as a registration failure rather than as the
            // import exception.
            throw new ConsoleCommandRegistrationException(exception.Message);
        }
        // False means another command already owns the name. Nothing has been stored yet, so
        // nothing needs undoing.
        if (!added)
        {
            throw new ConsoleCommandRegistrationException(
                $"S2SDK AddConsoleCommand({command.Name}) failed: the name is taken by another command");
        }
        // Stored only after the engine accepted the command, so the dictionary lists exactly what
        // is registered.
        _commands[command.Name] = callback;
        return new Registration(this, command.Name, callback);
    }

    /// <summary>
    /// The engine hands <c>arguments[0]</c> the command name; the contract says
    /// <see cref="ConsoleCommandCall.Arguments"/> excludes it.
    /// </summary>
    private int Invoke(ConsoleCommandDefinition command, int caller, string[] arguments)
    {
        try
        {
            // A null argument array counts as no arguments.
            IReadOnlyList<string> tail = arguments ?? [];
            // Dropped only when it matches the command name, ignoring case: ["name", "a"] becomes
            // ["a"], while ["a"] stays as it is.
            if (tail.Count > 0 && string.Equals(tail[0], command.Name, StringComparison.OrdinalIgnoreCase))
            {
                tail = tail.Skip(1).ToArray();
            }
            // A negative caller is the dedicated-server console.
            command.Handler(new ConsoleCommandCall(command.Name, tail, caller < 0));
        }
        catch (Exception exception)
        {
            // A handler exception is logged with its stack trace and never reaches the engine.
            _log.Write(RuntimeLogLevel.Error, $"Console command {command.Name} failed: {exception}");
        }
        // Returned even when the handler threw.
        return Handled;
    }

    private void Unregister(string name, S2ConCommandCallback callback)
    {
        // Only the registration that still owns the dictionary entry may remove it - a second
        // Dispose of a stale registration must not unhook a command a later one re-registered.
        if (!_commands.TryGetValue(name, out var owned) || !ReferenceEquals(owned, callback))
        {
            return;
        }
        // The entry is removed before the native call, so a failing RemoveCommand still frees the
        // name for the next Register.
        _commands.Remove(name);
        try
        {
            if (!_api.RemoveCommand(name, callback))
            {
                _log.Write(RuntimeLogLevel.Warning, $"S2SDK RemoveCommand({name}) returned false");
            }
        }
        catch (Exception exception)
        {
            // Removal failures are only logged, so Dispose never throws from here.
            _log.Write(RuntimeLogLevel.Warning, $"S2SDK RemoveCommand({name}) failed: {exception.Message}");
        }
    }

    private sealed class Registration : IDisposable
    {
        private readonly S2ConsoleCommandRegistry _owner;
        private readonly string _name;
        private readonly S2ConCommandCallback _callback;
        private int _disposed;

        public Registration(S2ConsoleCommandRegistry owner, string name, S2ConCommandCallback callback)
        {
            _owner = owner;
            _name = name;
            _callback = callback;
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (Interlocked.Exchange(ref _disposed, 1) is 0)
            {
                _owner.Unregister(_name, _callback);
            }
        }
    }
}

/// <summary>
/// Production <see cref="IS2CommandApi"/> over the <c>AddConsoleCommand</c> and
/// <c>RemoveCommand</c> imports. <see cref="Require"/> turns an unbound import into
/// <see cref="S2ImportMissingException"/>.
/// </summary>
internal sealed class S2NativeCommandApi : IS2CommandApi
{
    private readonly S2SdkImports _imports;

    private const byte HookPre = 0;

    /// <summary>
    /// Native pointer per registered callback, keyed by delegate reference rather than delegate
    /// equality.
    /// </summary>
    private readonly Dictionary<S2ConCommandCallback, nint> _pointers =
        new(ReferenceEqualityComparer.Instance);

    public S2NativeCommandApi(S2SdkImports imports)
    {
        _imports = imports;
    }

    public unsafe bool AddConsoleCommand(string name, string description, long flags, S2ConCommandCallback callback)
    {
        var add = (delegate* unmanaged[Cdecl]<global::Plugify.String192*, global::Plugify.String192*, long, nint, byte, global::Plugify.Bool8>)
            Require(_imports.AddConsoleCommand, nameof(S2SdkImports.AddConsoleCommand));
        var pointer = Marshal.GetFunctionPointerForDelegate(callback);
        var nativeName = global::Plugify.NativeMethods.ConstructString(name);
        var nativeDescription = global::Plugify.NativeMethods.ConstructString(description);
        bool added;
        try
        {
            added = add(&nativeName, &nativeDescription, flags, pointer, HookPre);
        }
        finally
        {
            global::Plugify.NativeMethods.DestroyString(&nativeName);
            global::Plugify.NativeMethods.DestroyString(&nativeDescription);
        }
        if (added)
        {
            _pointers[callback] = pointer;
        }
        return added;
    }

    public unsafe bool RemoveCommand(string name, S2ConCommandCallback callback)
    {
        var remove = (delegate* unmanaged[Cdecl]<global::Plugify.String192*, nint, global::Plugify.Bool8>)
            Require(_imports.RemoveCommand, nameof(S2SdkImports.RemoveCommand));
        if (!_pointers.Remove(callback, out var pointer))
        {
            return false;
        }
        var nativeName = global::Plugify.NativeMethods.ConstructString(name);
        try
        {
            return remove(&nativeName, pointer);
        }
        finally
        {
            global::Plugify.NativeMethods.DestroyString(&nativeName);
        }
    }

    /// <summary>
    /// Zero means the import was left unbound, and the call throws instead of going through a null
    /// address.
    /// </summary>
    private static nint Require(nint address, string name)
    {
        if (address == nint.Zero)
        {
            throw new S2ImportMissingException(name);
        }
        return address;
    }
}
