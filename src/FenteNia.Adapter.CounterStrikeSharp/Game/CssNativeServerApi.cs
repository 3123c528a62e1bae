/*
 * Reads live server state through CounterStrikeSharp for ICssServerApi: the hostname and hostport
 * convars, map name, max players and a per-slot client wrapper. GetClient returns null for missing
 * or invalid controllers. The Client wrapper reads controller properties afresh on each access.
 */
using System.Globalization;
using FenteNia.Core.Config;

using CssClient = global::CounterStrikeSharp.API.Core.CCSPlayerController;

namespace FenteNia.Adapter.CounterStrikeSharp.Game;

internal sealed class CssNativeServerApi : ICssServerApi
{
    /// <summary>
    /// Null when the hostname convar does not exist.
    /// </summary>
    public string? GetHostname() => global::CounterStrikeSharp.API.Modules.Cvars.ConVar.Find("hostname")?.StringValue;

    /// <summary>
    /// Строго положительный валидный порт — либо null. Сначала читается бинарное значение hostport;
    /// иначе строковое значение парсится через InvariantCulture с проверкой диапазона.
    /// </summary>
    public int? GetHostPort()
    {
        var convar = global::CounterStrikeSharp.API.Modules.Cvars.ConVar.Find("hostport");
        if (convar is null) return null;
        // The binary value wins when it is a valid port; otherwise the string form is tried.
        var native = convar.GetPrimitiveValue<int>();
        if (native is > 0 and <= ServerAddress.MaxPort) return native;
        // NumberStyles.None admits digits only, with no sign or whitespace. "27015" parses, but "
        // 27015" and "+27015" do not; zero or values above MaxPort give null.
        return int.TryParse(convar.StringValue, NumberStyles.None, CultureInfo.InvariantCulture, out var port)
               && port is > 0 and <= ServerAddress.MaxPort ? port : null;
    }

    public string GetMapName() => global::CounterStrikeSharp.API.Server.MapName;

    public int GetMaxPlayers() => global::CounterStrikeSharp.API.Server.MaxPlayers;

    public ICssClient? GetClient(int slot)
    {
        var controller = global::CounterStrikeSharp.API.Utilities.GetPlayerFromSlot(slot);
        return controller is null || !controller.IsValid ? null : new Client(controller);
    }

    private sealed class Client(CssClient controller) : ICssClient
    {
        /// <summary>
        /// Only the PlayerConnected state counts as in game; every other connection state does not.
        /// </summary>
        public bool IsInGame => controller.IsValid && controller.Connected == global::CounterStrikeSharp.API.Core.PlayerConnectedState.PlayerConnected;

        public bool IsSourceTv => controller.IsHLTV;

        public bool IsBot => controller.IsBot;

        public string Name => controller.PlayerName;

        /// <summary>
        /// Returns the raw team number, which CssServerSnapshotReader maps to GameTeam.
        /// </summary>
        public int Team => (int)controller.Team;

        /// <summary>
        /// Goes through ActionTrackingServices on each read; an exception here is absorbed by the
        /// snapshot reader's per-field Read.
        /// </summary>
        public int Kills => controller.ActionTrackingServices.MatchStats.Kills;

        public int Deaths => controller.ActionTrackingServices.MatchStats.Deaths;

        public int? UserId => controller.UserId;
    }
}
