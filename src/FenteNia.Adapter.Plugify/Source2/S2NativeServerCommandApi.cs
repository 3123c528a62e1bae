/*
 * Runs one server console line through the native ServerCommand entry point, checking the address
 * first and releasing the native copy of the line afterwards.
 */
using Plugify;

namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// Production <see cref="IS2ServerCommandApi"/> over <see cref="S2SdkImports.ServerCommand"/>.
/// </summary>
internal sealed class S2NativeServerCommandApi : IS2ServerCommandApi
{
    private readonly S2SdkImports _imports;

    public S2NativeServerCommandApi(S2SdkImports imports)
    {
        _imports = imports;
    }

    public unsafe void ServerCommand(string command)
    {
        if (_imports.ServerCommand == nint.Zero)
        {
            throw new S2ImportMissingException(nameof(S2SdkImports.ServerCommand));
        }
        var line = NativeMethods.ConstructString(command);
        try
        {
            ((delegate* unmanaged[Cdecl]<String192*, void>)_imports.ServerCommand)(&line);
        }
        finally
        {
            // Runs in finally, so the native string is freed even if the call throws.
            NativeMethods.DestroyString(&line);
        }
    }
}
