using System;

namespace FenteNia.CS2.SDK;

/// <summary>
/// Typed wrapper for command identifiers, so function signatures are explicit about what kind of string they expect.
/// </summary>
public sealed record CommandRef
{
    public CommandRef(string value)
    {
        // Rejects null, empty and whitespace-only input, so Value is never blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        Value = value;
    }

    public string Value { get; }
}
