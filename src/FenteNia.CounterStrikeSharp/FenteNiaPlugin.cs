/*
 * Ties the FenteNia host to CounterStrikeSharp's plugin lifecycle: Load wraps this plugin in a
 * CssRuntime and starts a FenteNiaHost on it, and Unload stops the host and disposes the runtime.
 * Failures are logged to the console, not rethrown.
 */
using System;
using System.Reflection;
using FenteNia.Adapter.CounterStrikeSharp;
using FenteNia.Core.Hosting;
using CounterStrikeSharp.API.Core;

namespace FenteNia.CounterStrikeSharp;

public sealed class FenteNiaPlugin : BasePlugin
{
    /// <summary>
    /// Falls back to "unknown" when the assembly has no informational version attribute; this value
    /// also feeds ModuleVersion and every log line.
    /// </summary>
    private static readonly string FenteNiaVersion = typeof(FenteNiaPlugin).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

    private FenteNiaHost? _host;
    private CssRuntime? _runtime;

    public override string ModuleName => "FenteNia";
    public override string ModuleVersion => FenteNiaVersion;
    public override string ModuleAuthor => "FenteNia";
    public override string ModuleDescription => "FenteNia Core for CS2: server registration, chat commands, status";

    public override void Load(bool hotReload)
    {
        try
        {
            _runtime = new CssRuntime(this);
            _host = new FenteNiaHost();
            _host.Start(_runtime);
            Console.WriteLine($"[FenteNia] {FenteNiaVersion} started (CounterStrikeSharp{(hotReload ? ", hot reload" : string.Empty)})");
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[FenteNia] {FenteNiaVersion} failed to start: {exception}");
            // _host was assigned before Start, so if Start throws it stays set and Unload still
            // calls StopAsync on it.
            ReleaseRuntime();
        }
    }

    public override void Unload(bool hotReload)
    {
        try
        {
            // Blocks until the async stop finishes, because Unload is synchronous.
            _host?.StopAsync().GetAwaiter().GetResult();
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[FenteNia] {FenteNiaVersion} stop failed: {exception}");
        }

        ReleaseRuntime();
        _host = null;
        Console.WriteLine($"[FenteNia] {FenteNiaVersion} stopped");
        base.Unload(hotReload);
    }

    private void ReleaseRuntime()
    {
        try
        {
            _runtime?.Dispose();
        }
        catch (Exception exception)
        {
            Console.WriteLine($"[FenteNia] {FenteNiaVersion} runtime release failed: {exception.Message}");
        }

        // Cleared even when Dispose throws, so a later release does not dispose the same runtime
        // again.
        _runtime = null;
    }
}
