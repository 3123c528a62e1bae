namespace FenteNia.Adapter.Plugify.Source2;

/// <summary>
/// Source 2 native reads behind <see cref="S2ServerSnapshotReader"/>. Every method returns
/// managed value types (<c>bool</c> for flag-style natives, <c>int</c> for counts) — the reader
/// never sees a Plugify <c>String192</c>.
/// </summary>
internal interface IS2ServerApi
{
    /// <summary>Replicated server convar, e.g. <c>hostname</c>, <c>hostport</c>.</summary>
    string? GetConVarValue(string name);

    /// <summary>Current map name; empty when no map is loaded.</summary>
    string? GetCurrentMap();

    /// <summary>Maximum client slot count; zero or less means unknown.</summary>
    int GetMaxClients();

    /// <summary>
    /// Checked first for every slot below the max-client count. The other slot reads happen only
    /// for occupied slots that aren't SourceTV.
    /// </summary>
    bool IsClientInGame(int playerSlot);

    bool IsFakeClient(int playerSlot);

    bool IsClientSourceTV(int playerSlot);

    /// <summary>
    /// Passed to the player row as is, null or blank included.
    /// </summary>
    string? GetClientName(int playerSlot);

    /// <summary>
    /// Raw team number. The reader maps 1, 2 and 3 and treats anything else as unknown.
    /// </summary>
    int GetClientTeam(int playerSlot);

    int GetClientKills(int playerSlot);

    int GetClientDeaths(int playerSlot);

    /// <summary>Connection time of the client in seconds.</summary>
    float GetClientTime(int playerSlot);

    /// <summary>Entity handle for <paramref name="playerSlot"/>; <c>-1</c> when there is none.</summary>
    int PlayerSlotToEntHandle(int playerSlot);
}
