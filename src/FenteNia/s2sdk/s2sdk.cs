/*
 * Holds the unmanaged cdecl function pointers for the native calls the plugin exposes through
 * S2SdkImports. Strings are passed as String192 pointers and returned as String192 by value,
 * booleans come back as Bool8, and per-client calls take an int argument.
 */
using System;
using Plugify;

namespace s2sdk
{
	internal static unsafe class s2sdk
	{
		/// <summary>
		/// The ulong returned here is the same type that GetConVarValue takes as its argument.
		/// </summary>
		internal static delegate* unmanaged[Cdecl]<String192*, ulong> __FindConVar;
		internal static delegate* unmanaged[Cdecl]<ulong, String192> __GetConVarValue;
		internal static delegate* unmanaged[Cdecl]<String192> __GetCurrentMap;
		internal static delegate* unmanaged[Cdecl]<int> __GetMaxClients;
		internal static delegate* unmanaged[Cdecl]<int, Bool8> __IsClientInGame;
		internal static delegate* unmanaged[Cdecl]<int, Bool8> __IsFakeClient;
		internal static delegate* unmanaged[Cdecl]<int, Bool8> __IsClientSourceTV;
		internal static delegate* unmanaged[Cdecl]<int, String192> __GetClientName;
		internal static delegate* unmanaged[Cdecl]<int, int> __GetClientTeam;
		internal static delegate* unmanaged[Cdecl]<int, int> __GetClientKills;
		internal static delegate* unmanaged[Cdecl]<int, int> __GetClientDeaths;
		internal static delegate* unmanaged[Cdecl]<int, float> __GetClientTime;
		internal static delegate* unmanaged[Cdecl]<int, int> __PlayerSlotToEntHandle;
		internal static delegate* unmanaged[Cdecl]<String192*, void> __ServerCommand;
		internal static delegate* unmanaged[Cdecl]<String192*, String192*, long, nint, byte, Bool8> __AddConsoleCommand;
		internal static delegate* unmanaged[Cdecl]<String192*, nint, Bool8> __RemoveCommand;
	}
}
