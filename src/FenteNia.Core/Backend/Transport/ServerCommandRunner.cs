using System.Text.Json;
using FenteNia.Core.Backend.Api;
using FenteNia.Core.Config;
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;

namespace FenteNia.Core.Backend.Transport;

/// <summary>What became of a cmd command; Command is the console line, empty when the payload had none.</summary>
internal sealed record CmdResult(CmdOutcome Outcome, string Command, string Detail);

/// <summary>
/// Runs a <c>cmd</c> command's console line (payload <c>{"command": "..."}</c>) on the game thread,
/// unless command_blacklist.jsonc blocks it.
/// </summary>
internal sealed class ServerCommandRunner(GameThread game, IServerCommandExecutor executor, CommandBlacklist blacklist)
{
    public async Task<CmdResult> RunAsync(CommandEnvelope command, CancellationToken cancellationToken)
    {
        var line = command.Payload.ValueKind == JsonValueKind.Object
                   && command.Payload.TryGetProperty("command", out var value)
                   && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : string.Empty;

        if (string.IsNullOrWhiteSpace(line))
            return new CmdResult(CmdOutcome.Invalid, line, "payload has no command");

        if (blacklist.IsBlocked(line, out var reason))
            return new CmdResult(CmdOutcome.Blocked, line, reason);

        try
        {
            await game.RunAsync(() =>
            {
                executor.Execute(line);
                return true;
            }, cancellationToken).ConfigureAwait(false);
            return new CmdResult(CmdOutcome.Executed, line, "executed");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Abandoned before any frame took it, so it never runs late.
            return new CmdResult(CmdOutcome.RetryLater, line, "the game thread did not take the command in time");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new CmdResult(CmdOutcome.Unknown, line, exception.GetType().Name + ": " + exception.Message);
        }
    }
}
