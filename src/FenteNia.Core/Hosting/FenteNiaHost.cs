using FenteNia.Core.Backend;
using FenteNia.Core.Backend.Identity;
using FenteNia.Core.Backend.Registration;
using FenteNia.Core.Backend.Transport;
using FenteNia.Core.Common.Logging;
using FenteNia.Core.Config;
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;

namespace FenteNia.Core.Hosting;

/// <summary>
/// What both plug-ins start: reads the configuration, opens the log, registers the console commands
/// and runs a backend session (registration, then heartbeat and command polling).
/// </summary>
public sealed class FenteNiaHost
{
    /// <summary>How long a stop waits for the session's tasks and for the file log.</summary>
    public static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(5);

    private readonly BackendSettings _settings;
    private readonly HttpMessageHandler? _handler;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SecretMasker _masker = new();
    private readonly BotSessionClock _bots = new();
    private readonly List<IDisposable> _commands = [];
    private readonly object _gate = new();
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    private IFenteNiaRuntime? _runtime;
    private CoreLog? _log;
    private CoreOptions _options = CoreOptions.Defaults;
    private CommandBlacklist _blacklist = CommandBlacklist.DenyAll("not loaded");
    private BackendClient? _client;
    private GameThread? _game;
    private BackendSession? _session;

    public FenteNiaHost()
        : this(BackendSettings.Default)
    {
    }

    /// <summary>Test seam: another API root, intervals and HTTP handler.</summary>
    internal FenteNiaHost(BackendSettings settings, HttpMessageHandler? handler = null)
    {
        _settings = settings;
        _handler = handler;
    }

    /// <summary>Starts FenteNia; throws when fentenia.jsonc is invalid, after logging every error.</summary>
    public void Start(IFenteNiaRuntime runtime)
    {
        ArgumentNullException.ThrowIfNull(runtime);
        _runtime = runtime;

        var load = CoreOptionsLoader.Load(runtime.Paths.Config);
        _log = new CoreLog(runtime.Log, runtime.Paths.Logs, _masker, load.Options.Debug);
        _log.Info($"FenteNia starting on {runtime.Info.Name} {runtime.Info.Version}");

        if (!ApplyOptions(load))
        {
            _log.CloseAsync(StopTimeout).GetAwaiter().GetResult();
            throw new InvalidOperationException($"{load.Path} is invalid: {string.Join("; ", load.Errors)}");
        }

        var blacklist = CommandBlacklistLoader.Load(runtime.Paths.Config);
        foreach (var error in blacklist.Errors)
            _log.Error($"{blacklist.Path}: {error} (no server command from a chat runs)");
        foreach (var warning in blacklist.Warnings)
            _log.Warn($"{blacklist.Path}: {warning}");
        _blacklist = blacklist.Blacklist;

        _client = new BackendClient(_settings.ApiRoot, _handler);
        _game = new GameThread(runtime.Frames);

        _commands.Add(runtime.Commands.Register(new ConsoleCommandDefinition(
            "fentenia_reg", "Reads fentenia.jsonc again and registers the server with its registration_token", Relink)));
        _commands.Add(runtime.Commands.Register(new ConsoleCommandDefinition(
            "fentenia_received", "Polls the backend's commands at once", PollNow)));

        lock (_gate)
            _session = StartSession(relinkWithNewToken: false, previous: null);
    }

    /// <summary>Ends the session (pending acknowledgements flushed), removes the commands, closes the file log.</summary>
    public async Task StopAsync()
    {
        await _lifetime.CancelAsync().ConfigureAwait(false);

        BackendSession? session;
        lock (_gate)
            session = _session;
        if (session is not null)
        {
            try
            {
                await session.Task.WaitAsync(StopTimeout).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is OperationCanceledException or TimeoutException)
            {
                // Cancelled as asked, or still busy after the bound: the stop goes on.
            }
        }

        foreach (var command in _commands)
            command.Dispose();
        _commands.Clear();
        _client?.Dispose();

        if (_log is not null)
        {
            _log.Info("FenteNia stopped");
            await _log.CloseAsync(StopTimeout).ConfigureAwait(false);
        }
    }

    /// <summary>Logs the load's errors and warnings; false when the file is invalid and nothing changed.</summary>
    private bool ApplyOptions(CoreOptionsLoadResult load)
    {
        foreach (var secret in load.Secrets)
            _masker.Register(secret);

        if (load.Source == CoreOptionsSource.Invalid)
        {
            foreach (var error in load.Errors)
                _log!.Error($"{load.Path}: {error}");
            return false;
        }

        foreach (var error in load.Errors)
            _log!.Warn($"{load.Path}: {error}");
        foreach (var warning in load.Warnings)
            _log!.Warn($"{load.Path}: {warning}");
        if (load.Source == CoreOptionsSource.CreatedDefault)
            _log!.Info($"{load.Path} created with the defaults");

        _options = load.Options;
        _log!.IsDebug = load.Options.Debug;
        return true;
    }

    private BackendSession StartSession(bool relinkWithNewToken, BackendSession? previous)
    {
        var runtime = _runtime!;
        var session = new BackendSession(_lifetime.Token);
        var registration = new RegistrationService(_client!, new IdentityStore(runtime.Paths.Data), _log!, _masker, _options,
            _settings.ApiRoot, ReadServer);
        var decision = registration.Prepare(relinkWithNewToken);
        session.Registering = decision == RegistrationDecision.LinkRequired;
        session.Task = Task.Run(() => RunSessionAsync(session, registration, decision, _options, previous));
        return session;
    }

    private async Task RunSessionAsync(BackendSession session, RegistrationService registration, RegistrationDecision decision,
        CoreOptions options, BackendSession? previous)
    {
        try
        {
            if (previous is not null)
            {
                await previous.Task.ConfigureAwait(false);
                previous.Dispose();
            }

            if (decision == RegistrationDecision.LinkRequired)
            {
                try
                {
                    await registration.RegisterAsync(session.Token).ConfigureAwait(false);
                }
                finally
                {
                    session.Registering = false;
                }
            }

            if (registration.Identity is not { } identity)
                return;

            var runtime = _runtime!;
            session.Heartbeat = new Heartbeat(_client!, identity, ReadServer, options, _settings.CacheInterval, _startedUtc, _log!);
            session.Poller = new CommandPoller(_client!,
                new StatusResponder(_client!, identity, _game!, runtime.State, _bots, options),
                identity, _settings.PollInterval, _log!,
                cmd: new ServerCommandRunner(_game!, runtime.ServerCommands, _blacklist));
            session.HeartbeatTask = session.Heartbeat.RunAsync(session.Token);
            session.PollerTask = session.Poller.RunAsync(session.Token);
            await Task.WhenAll(session.HeartbeatTask, session.PollerTask).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
        {
            // The session was ended.
        }
        catch (Exception exception)
        {
            _log!.Error("Backend session failed", exception);
        }
    }

    private Task<Runtime.Game.GameServerSnapshot> ReadServer(CancellationToken cancellationToken)
        => _game!.RunAsync(_runtime!.State.ReadServer, cancellationToken);

    /// <summary>
    /// <c>fentenia_reg</c>: reads fentenia.jsonc again and starts a new session that links a new
    /// registration_token (registers the server, or binds one more chat to it).
    /// </summary>
    private void Relink(ConsoleCommandCall call)
    {
        if (!call.FromServerConsole)
        {
            _log!.Warn("fentenia_reg is accepted from the server console only");
            return;
        }

        if (!ApplyOptions(CoreOptionsLoader.Load(_runtime!.Paths.Config)))
        {
            _log!.Error("fentenia_reg: fentenia.jsonc is invalid, nothing changed");
            return;
        }

        lock (_gate)
        {
            if (_lifetime.IsCancellationRequested)
                return;
            if (_session is { Registering: true })
            {
                _log!.Warn("fentenia_reg: a registration is already running");
                return;
            }

            var previous = _session;
            previous?.CancelAsync();
            _session = StartSession(relinkWithNewToken: true, previous);
        }
    }

    /// <summary><c>fentenia_received</c>: the running poller polls at once.</summary>
    private void PollNow(ConsoleCommandCall call)
    {
        if (!call.FromServerConsole)
        {
            _log!.Warn("fentenia_received is accepted from the server console only");
            return;
        }

        BackendSession? session;
        lock (_gate)
            session = _session;
        session?.Poller?.RequestPollNow();
    }
}
