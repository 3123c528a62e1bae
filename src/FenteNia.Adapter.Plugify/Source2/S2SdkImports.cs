using Plugify;

namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// Native entry points FenteNia needs from the Source 2 side, as raw addresses.
///
/// <para>
/// Every entry is optional: a field left <c>nint.Zero</c> makes any call that needs it a clean
/// <see cref="S2ImportMissingException"/> rather than a crash at load, and the reader reports
/// that value as unavailable.
/// </para>
/// </summary>
public sealed class S2SdkImports
{
    /// <summary>Looks up a console variable by name.</summary>
    public nint FindConVar { get; init; }

    /// <summary>The current value of a console variable.</summary>
    public nint GetConVarValue { get; init; }

    /// <summary>Map name; empty when none is loaded.</summary>
    public nint GetCurrentMap { get; init; }

    /// <summary>Maximum client slot count.</summary>
    public nint GetMaxClients { get; init; }

    /// <summary>Whether a player slot holds a connected client.</summary>
    public nint IsClientInGame { get; init; }

    /// <summary>Whether the client in a slot is a bot.</summary>
    public nint IsFakeClient { get; init; }

    /// <summary>SourceTV occupies a slot and is not a player.</summary>
    public nint IsClientSourceTV { get; init; }

    /// <summary>Name of the client in a slot.</summary>
    public nint GetClientName { get; init; }

    /// <summary>Team number of the client in a slot.</summary>
    public nint GetClientTeam { get; init; }

    /// <summary>Kill count of the client in a slot.</summary>
    public nint GetClientKills { get; init; }

    /// <summary>Death count of the client in a slot.</summary>
    public nint GetClientDeaths { get; init; }

    /// <summary>Connection time of the client in a slot, in seconds.</summary>
    public nint GetClientTime { get; init; }

    /// <summary>Entity handle for a player slot.</summary>
    public nint PlayerSlotToEntHandle { get; init; }

    /// <summary>Runs a server console command line.</summary>
    public nint ServerCommand { get; init; }

    /// <summary>
    /// <c>AddConsoleCommand</c>: registers a console command with a callback the engine calls
    /// back into.
    /// </summary>
    public nint AddConsoleCommand { get; init; }

    /// <summary>
    /// <c>RemoveCommand</c>, matched on the callback so a name reused by another plugin is left
    /// alone.
    /// </summary>
    public nint RemoveCommand { get; init; }

    /// <summary>Names of the fields left unresolved; lets the runtime log one line instead of many.</summary>
    public IReadOnlyList<string> Missing()
    {
        // Returns a new list on each call. It is empty when every entry is bound, and then the
        // runtime logs no warning.
        var missing = new List<string>();
        // One Note per property, in declaration order, so a property added without a line here is
        // never reported. If only ServerCommand and RemoveCommand are unbound, the result is
        // [ServerCommand, RemoveCommand].
        Note(FindConVar, nameof(FindConVar), missing);
        Note(GetConVarValue, nameof(GetConVarValue), missing);
        Note(GetCurrentMap, nameof(GetCurrentMap), missing);
        Note(GetMaxClients, nameof(GetMaxClients), missing);
        Note(IsClientInGame, nameof(IsClientInGame), missing);
        Note(IsFakeClient, nameof(IsFakeClient), missing);
        Note(IsClientSourceTV, nameof(IsClientSourceTV), missing);
        Note(GetClientName, nameof(GetClientName), missing);
        Note(GetClientTeam, nameof(GetClientTeam), missing);
        Note(GetClientKills, nameof(GetClientKills), missing);
        Note(GetClientDeaths, nameof(GetClientDeaths), missing);
        Note(GetClientTime, nameof(GetClientTime), missing);
        Note(PlayerSlotToEntHandle, nameof(PlayerSlotToEntHandle), missing);
        Note(ServerCommand, nameof(ServerCommand), missing);
        // When this is unbound, every command registration throws
        // ConsoleCommandRegistrationException.
        Note(AddConsoleCommand, nameof(AddConsoleCommand), missing);
        Note(RemoveCommand, nameof(RemoveCommand), missing);
        return missing;
    }

    private static void Note(nint address, string name, List<string> missing)
    {
        // Only zero counts as unbound. Any non-zero address is accepted without further checks.
        if (address == nint.Zero)
        {
            missing.Add(name);
        }
    }
}
