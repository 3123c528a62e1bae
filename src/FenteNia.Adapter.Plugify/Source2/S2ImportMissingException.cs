namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// Raised when a call needs an <see cref="S2SdkImports"/> entry point that was left unbound.
/// </summary>
internal sealed class S2ImportMissingException : Exception
{
    /// <summary>
    /// Field name of the S2SdkImports entry the failing call needed.
    /// </summary>
    public string Import { get; }

    public S2ImportMissingException(string import)
        : base($"S2SDK import {import} is not bound")
    {
        Import = import;
    }
}
