/*
 * Types a module assembly uses to declare itself and exchange data: an assembly attribute naming
 * the module type, plus immutable records for identity, paths and reports.
 */
namespace FenteNia.CS2.SDK;

/// <summary>
/// AllowMultiple = false allows one module type per assembly.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false, Inherited = false)]
public sealed class FenteNiaModuleAttribute : Attribute
{
    public FenteNiaModuleAttribute(Type moduleType)
    {
        // A null type throws ArgumentNullException here.
        ArgumentNullException.ThrowIfNull(moduleType);

        ModuleType = moduleType;
    }

    public Type ModuleType { get; }
}

public sealed record ModuleInfo
{
    public required string Id { get; init; }

    public required string Name { get; init; }

    public required Version Version { get; init; }
}

public sealed record ModulePaths
{
    public required string Config { get; init; }

    public required string Data { get; init; }
}

public sealed record PlayerReport
{
    public required PlayerSnapshot Reporter { get; init; }

    public required PlayerSnapshot Target { get; init; }

    public required string Reason { get; init; }

    public required int Channel { get; init; }

    /// <summary>
    /// Unlike Channel, Stream is not required and stays 0 when omitted.
    /// </summary>
    public int Stream { get; init; }
}

public sealed record RankReport
{
    public required ulong SteamId64 { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Stats is nullable and optional, so a RankReport can be built without it.
    /// </summary>
    public RankStats? Stats { get; init; }
}
