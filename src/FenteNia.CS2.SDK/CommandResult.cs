/*
 * Models a command handler's outcome; the private constructor leaves three factories, and only
 * Failed carries a reason.
 */
using System;

namespace FenteNia.CS2.SDK;

/// <summary>
/// Standardized result returned by command handlers.
/// </summary>
public sealed record CommandResult
{
    private CommandResult(CommandStatus status, string? reason)
    {
        Status = status;
        Reason = reason;
    }

    /// <summary>
    /// Each access creates a new instance, but record equality still compares them equal.
    /// </summary>
    public static CommandResult Handled => new(CommandStatus.Handled, null);
    public static CommandResult Unsupported => new(CommandStatus.Unsupported, null);

    public static CommandResult Failed(string reason)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        return new(CommandStatus.Failed, reason);
    }

    public CommandStatus Status { get; }
    public string? Reason { get; }
}
