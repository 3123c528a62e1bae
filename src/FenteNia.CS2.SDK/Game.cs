using System.Collections.Generic;
using System;

namespace FenteNia.CS2.SDK;

/// <summary>Command dispatch.</summary>
public interface ICommandInbox
{
    /// <summary>Registers a handler for a command type.</summary>
    public IDisposable Handle(string type, Func<IncomingCommand, CommandResult> handler);
}

/// <summary>Outbound chat and command replies.</summary>
public interface IChatOutbox
{
    /// <summary>Bound chats.</summary>
    public IReadOnlyList<ChatRef> BoundChats { get; }

    /// <summary>Sends one message into a chat.</summary>
    public void Send(ChatRef chat, string sender, string text, int stream = 0);
    /// <summary>Posts a notification to the given chats.</summary>
    public void Notify(IEnumerable<ChatRef> chats, string text, int channel, int stream = 0);

    /// <summary>Answers a status command.</summary>
    public void ReplyStatus(CommandRef to, ServerStatusReport report);
    /// <summary>Answers a top command.</summary>
    public void ReplyTop(CommandRef to, TopReport report);
    /// <summary>Answers a rank command.</summary>
    public void ReplyRank(CommandRef to, RankReport report);

    /// <summary>Submits a player report.</summary>
    public void SubmitReport(PlayerReport report, Action? onDelivered = null);
}

/// <summary>Server state and chat output.</summary>
public interface IGame
{
    /// <summary>Reads the current server state.</summary>
    public ServerSnapshot Server { get; }
    /// <summary>Connected players.</summary>
    public IReadOnlyList<PlayerSnapshot> Players { get; }

    /// <summary>Prints a chat line to every player.</summary>
    public void PrintToAll(string text);
    /// <summary>Prints a chat line to one player.</summary>
    public void PrintTo(PlayerRef player, string text);
    /// <summary>Runs a console command.</summary>
    public void ExecuteServerCommand(string command);
    /// <summary>Registers a player command.</summary>
    public IDisposable RegisterPlayerCommand(string name, Action<PlayerCommand> handler);
}

/// <summary>Game events.</summary>
public interface IEvents
{
    /// <summary>Subscribes to an event.</summary>
    public IDisposable On<TEvent>(Action<TEvent> handler) where TEvent : FenteNiaEvent;
}
