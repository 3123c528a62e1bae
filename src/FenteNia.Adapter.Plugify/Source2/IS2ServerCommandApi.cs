namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// Native server-command surface behind <see cref="S2ServerCommandExecutor"/>.
/// </summary>
internal interface IS2ServerCommandApi
{
    /// <summary>
    /// Gets the whole command line as a single string, already checked as non-blank by the
    /// executor.
    /// </summary>
    void ServerCommand(string command);
}
