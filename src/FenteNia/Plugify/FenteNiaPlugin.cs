/*
 * Starts a FenteNia host when the plugin starts, drives its frame source once per plugin update,
 * and stops the host when the plugin ends. On start, the native function pointers held in the
 * s2sdk static class are copied into an S2SdkImports record, which builds an S2Runtime. The
 * runtime's frame source is kept for per-update ticking, and the runtime is handed to the host.
 * Start and stop failures are written to the console and never thrown back to the caller.
 */
using System;
using System.Reflection;
using FenteNia.Adapter.Plugify;
using FenteNia.Adapter.Plugify.Source2;
using FenteNia.Core.Hosting;
using Plugify;

namespace FenteNia.Plugify;

public class FenteNiaPlugin : Plugin
{
    /// <summary>
    /// Taken from the assembly's informational version attribute, or "unknown" when that attribute
    /// is absent.
    /// </summary>
    private static readonly string FenteNiaVersion = typeof(FenteNiaPlugin).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

    private readonly FenteNiaHost _host = new();
    /// <summary>
    /// Null before a successful start and after end, so updates then tick nothing.
    /// </summary>
    private PlugifyFrameSource? _frames;

    public void OnPluginStart()
    {
        try
        {
            var runtime = new S2Runtime(this, S2SdkImportsFromFields());
            _frames = runtime.FrameSource;
            _host.Start(runtime);

            Console.WriteLine($"[FenteNia] {FenteNiaVersion} started");
        }
        catch (Exception exception)
        {
            // The frame source is already assigned when the host's Start throws, so it is cleared
            // here to keep updates from ticking a runtime whose host never started.
            _frames = null;
            Console.WriteLine($"[FenteNia] {FenteNiaVersion} failed to start: {exception}");
        }
    }

    public void OnPluginUpdate(float deltaTime)
    {
        _frames?.Tick();
    }

    public void OnPluginEnd()
    {
        try
        {
            // Blocks on the asynchronous stop because the end callback is synchronous.
            _host.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[FenteNia] {FenteNiaVersion} stop failed: {exception}");
        }

        _frames = null;
        Console.WriteLine($"[FenteNia] {FenteNiaVersion} stopped");
    }

    /// <summary>
    /// Reads each pointer field when called and stores its address as an nint.
    /// </summary>
    private static unsafe S2SdkImports S2SdkImportsFromFields()
    {
        return new S2SdkImports
        {
            FindConVar = (nint)s2sdk.s2sdk.__FindConVar,
            GetConVarValue = (nint)s2sdk.s2sdk.__GetConVarValue,
            GetCurrentMap = (nint)s2sdk.s2sdk.__GetCurrentMap,
            GetMaxClients = (nint)s2sdk.s2sdk.__GetMaxClients,
            IsClientInGame = (nint)s2sdk.s2sdk.__IsClientInGame,
            IsFakeClient = (nint)s2sdk.s2sdk.__IsFakeClient,
            IsClientSourceTV = (nint)s2sdk.s2sdk.__IsClientSourceTV,
            GetClientName = (nint)s2sdk.s2sdk.__GetClientName,
            GetClientTeam = (nint)s2sdk.s2sdk.__GetClientTeam,
            GetClientKills = (nint)s2sdk.s2sdk.__GetClientKills,
            GetClientDeaths = (nint)s2sdk.s2sdk.__GetClientDeaths,
            GetClientTime = (nint)s2sdk.s2sdk.__GetClientTime,
            PlayerSlotToEntHandle = (nint)s2sdk.s2sdk.__PlayerSlotToEntHandle,
            ServerCommand = (nint)s2sdk.s2sdk.__ServerCommand,
            AddConsoleCommand = (nint)s2sdk.s2sdk.__AddConsoleCommand,
            RemoveCommand = (nint)s2sdk.s2sdk.__RemoveCommand
        };
    }
}
