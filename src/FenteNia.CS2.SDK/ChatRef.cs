namespace FenteNia.CS2.SDK;

/// <summary>
/// Cross-platform chat identity carried on an incoming event.
/// </summary>
public sealed record ChatRef
{
    /// <summary>
    /// Record equality compares all four members, so the same chat with a different Name or Alias
    /// is not equal.
    /// </summary>
    public required long Id { get; init; }              // Telegram/Discord use long IDs; SourceMod / console use 0
    public required string Platform { get; init; }      // e.g. "telegram" | "discord" | "source" | "console"
    public required string Name { get; init; }          // human-readable chat name
    public string? Alias { get; init; }                 // optional alias assigned in FenteNia config
}
