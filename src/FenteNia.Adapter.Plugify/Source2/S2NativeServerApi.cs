/*
 * Reads the Source 2 server by casting each raw address held in S2SdkImports to a Cdecl function
 * pointer and invoking it directly. Every call first passes its address through Require, so an
 * unbound import raises S2ImportMissingException before any native string is built or any call is
 * made. Slot queries share CallSlot and CallSlotInt, which differ only in the returned type.
 * String results go through TakeString, so the caller gets a managed copy. The class keeps no
 * state beyond the imports, and each read goes to the engine again.
 */
namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// Production <see cref="IS2ServerApi"/> over the <see cref="S2SdkImports"/> entry points.
/// Every call through an unbound one throws <see cref="S2ImportMissingException"/>.
///
/// <para>
/// The string returns are Plugify <c>String192</c> values rather than <c>nint</c>; each helper
/// copies the managed string out and releases the native one afterwards.
/// </para>
/// </summary>
internal sealed class S2NativeServerApi : IS2ServerApi
{
    private readonly S2SdkImports _imports;

    public S2NativeServerApi(S2SdkImports imports)
    {
        _imports = imports;
    }

    public bool IsClientInGame(int playerSlot) => CallSlot(_imports.IsClientInGame, nameof(IsClientInGame), playerSlot);

    public bool IsFakeClient(int playerSlot) => CallSlot(_imports.IsFakeClient, nameof(IsFakeClient), playerSlot);

    public bool IsClientSourceTV(int playerSlot) => CallSlot(_imports.IsClientSourceTV, nameof(IsClientSourceTV), playerSlot);

    public int GetClientTeam(int playerSlot) => CallSlotInt(_imports.GetClientTeam, nameof(GetClientTeam), playerSlot);

    public int GetClientKills(int playerSlot) => CallSlotInt(_imports.GetClientKills, nameof(GetClientKills), playerSlot);

    public int GetClientDeaths(int playerSlot) => CallSlotInt(_imports.GetClientDeaths, nameof(GetClientDeaths), playerSlot);

    public int PlayerSlotToEntHandle(int playerSlot) => CallSlotInt(_imports.PlayerSlotToEntHandle, nameof(PlayerSlotToEntHandle), playerSlot);

    public unsafe string? GetConVarValue(string name)
    {
        // Both imports are resolved before the name is constructed, so a missing one throws
        // without leaving a native string to release.
        var find = (delegate* unmanaged[Cdecl]<global::Plugify.String192*, ulong>)Require(_imports.FindConVar, nameof(S2SdkImports.FindConVar));
        var read = (delegate* unmanaged[Cdecl]<ulong, global::Plugify.String192>)Require(_imports.GetConVarValue, nameof(GetConVarValue));
        var nativeName = global::Plugify.NativeMethods.ConstructString(name);
        ulong handle;
        try
        {
            // The native name is destroyed in finally whether or not the lookup throws; read is
            // only called after that, with the handle alone.
            handle = find(&nativeName);
        }
        finally
        {
            global::Plugify.NativeMethods.DestroyString(&nativeName);
        }
        // Handle 0: no such convar.
        return handle == 0 ? null : TakeString(read(handle));
    }

    public unsafe string? GetCurrentMap()
        => TakeString(((delegate* unmanaged[Cdecl]<global::Plugify.String192>)Require(_imports.GetCurrentMap, nameof(GetCurrentMap)))());

    public unsafe int GetMaxClients()
        => ((delegate* unmanaged[Cdecl]<int>)Require(_imports.GetMaxClients, nameof(GetMaxClients)))();

    public unsafe string? GetClientName(int playerSlot)
        => TakeString(((delegate* unmanaged[Cdecl]<int, global::Plugify.String192>)Require(_imports.GetClientName, nameof(GetClientName)))(playerSlot));

    public unsafe float GetClientTime(int playerSlot)
        => ((delegate* unmanaged[Cdecl]<int, float>)Require(_imports.GetClientTime, nameof(GetClientTime)))(playerSlot);

    /// <summary>
    /// Bool8 converts to bool on return, so callers never see the native byte type.
    /// </summary>
    private static unsafe bool CallSlot(nint address, string name, int playerSlot)
        => ((delegate* unmanaged[Cdecl]<int, global::Plugify.Bool8>)Require(address, name))(playerSlot);

    private static unsafe int CallSlotInt(nint address, string name, int playerSlot)
        => ((delegate* unmanaged[Cdecl]<int, int>)Require(address, name))(playerSlot);

    /// <summary>Copy a Plugify <c>String192</c> out and release it.</summary>
    private static unsafe string TakeString(global::Plugify.String192 value)
    {
        try
        {
            // The managed string is copied out before the finally block destroys the native value,
            // so the returned string stays usable afterwards.
            return global::Plugify.NativeMethods.GetStringData(&value);
        }
        finally
        {
            global::Plugify.NativeMethods.DestroyString(&value);
        }
    }

    /// <summary>
    /// Zero is the only address treated as unbound; any other value is cast and called as it
    /// stands.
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
