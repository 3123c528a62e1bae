using System.Threading;
using System.Threading.Tasks;
using System;

namespace FenteNia.CS2.SDK;

/// <summary>Everything a module receives in <see cref="IFenteNiaModule.Start" />.</summary>
public interface IFenteNiaContext
{
    /// <summary>The module's directories.</summary>
    public ModulePaths Paths { get; }
    /// <summary>The module's log.</summary>
    public IModuleLog Log { get; }
    /// <summary>Command dispatch.</summary>
    public ICommandInbox Commands { get; }
    /// <summary>Outbound chat and notifications.</summary>
    public IChatOutbox Chats { get; }
    /// <summary>Server state: status, players and chat output.</summary>
    public IGame Game { get; }
    /// <summary>Game events.</summary>
    public IEvents Events { get; }
    /// <summary>Timers and background tasks.</summary>
    public IModuleScheduler Scheduler { get; }
    /// <summary>Cancelled when the core stops the module.</summary>
    public CancellationToken Stopping { get; }
}

/// <summary>Module log output.</summary>
public interface IModuleLog
{
    /// <summary>Verbose diagnostics.</summary>
    public void Debug(string message);
    /// <summary>Normal operational messages.</summary>
    public void Info(string message);
    /// <summary>Recoverable problems.</summary>
    public void Warn(string message);
    /// <summary>A failure, with optional cause.</summary>
    public void Error(string message, Exception? exception = null);
}

/// <summary>Timers and background work.</summary>
public interface IModuleScheduler
{
    /// <summary>Invokes <paramref name="tick" /> at a fixed interval.</summary>
    public IDisposable Every(TimeSpan interval, Action tick);
    /// <summary>Runs <paramref name="work" /> in the background.</summary>
    public IDisposable RunBackground(Func<CancellationToken, Task> work);
    /// <summary>Marshals an action onto the game thread.</summary>
    public void OnGameThread(Action action);
}
