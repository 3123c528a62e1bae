/*
 * Enums naming the outcome of a status send and of a command run.
 */
namespace FenteNia.Core.Backend.Transport;

internal enum StatusOutcome
{
    Replied,
    RetryLater,
    Unknown,
    Rejected,
    Unauthorized
}

internal enum CmdOutcome
{
    Executed,
    Blocked,
    Invalid,
    RetryLater,
    Unknown
}
