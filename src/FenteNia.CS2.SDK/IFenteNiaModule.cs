namespace FenteNia.CS2.SDK;

/// <summary>
/// A module loaded by the core. It touches the game only through <see cref="IFenteNiaContext" />.
/// </summary>
public interface IFenteNiaModule
{
    /// <summary>The module's identity.</summary>
    public ModuleInfo Info { get; }

    /// <summary>Starts the module.</summary>
    public void Start(IFenteNiaContext context);

    /// <summary>Stops the module.</summary>
    public void Stop();
}
