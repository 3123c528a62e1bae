namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// Native console-command surface behind <see cref="S2ConsoleCommandRegistry"/>.
///
/// <para>
/// The managed string and callback marshalling stays in one implementation while registration
/// rules can be covered with an in-memory fake.
/// </para>
///
/// <para>
/// These are callbacks INTO managed code: the engine calls back whenever a player or the
/// dedicated-server console runs the command, so the callback must stay referenced for the
/// registration's lifetime, and removal passes back the very callback the add call received.
/// </para>
/// </summary>
internal interface IS2CommandApi
{
    /// <summary>
    /// <c>AddConsoleCommand</c> - false when the name is already taken. <paramref name="flags"/>
    /// of <c>0</c> registers a plain command.
    /// </summary>
    bool AddConsoleCommand(string name, string description, long flags, S2ConCommandCallback callback);

    /// <summary>
    /// <c>RemoveCommand</c>, matched on the callback rather than the name so another plugin that
    /// reuses the name is left alone.
    /// </summary>
    bool RemoveCommand(string name, S2ConCommandCallback callback);
}

/// <summary>
/// Native command callback: the engine calls into FenteNia once per command run.
///
/// <para>
/// A negative <paramref name="caller"/> is the dedicated-server console. <paramref name="context"/>
/// is carried but not used by FenteNia. The return value is the command-handler result handed back
/// to the engine.
/// </para>
/// </summary>
public delegate int S2ConCommandCallback(int caller, int context, string[] arguments);
