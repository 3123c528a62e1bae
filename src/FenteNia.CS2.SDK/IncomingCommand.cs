using System;

namespace FenteNia.CS2.SDK;

/// <summary>
/// Represents a command event received from the core
/// </summary>
public sealed record IncomingCommand
{
    public required CommandRef Ref { get; init; }
    public required string Type { get; init; }
    public required string Payload { get; init; }
    public required ChatRef Chat { get; init; }
    /// <summary>
    /// The only optional member; the required ones must be set in the object initializer.
    /// </summary>
    public string? UserName { get; init; }
}
