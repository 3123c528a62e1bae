/*
 * Decides at startup whether the server is already registered, needs a link request to the
 * backend, or stays offline, and then performs that link. Prepare must run first: it loads the
 * database state into _state and publishes the stored identity. RegisterAsync then waits for an
 * endpoint and calls LinkAsync in a loop, retrying only on Unreachable and RateLimited. On
 * success, Complete saves the new identity together with the fingerprint of the token that was
 * used. On a rejection, RememberUsedToken saves only that fingerprint, so Prepare keeps the server
 * offline for the same token on later runs. Because every IdentityStore.Save rewrites the whole
 * file from _state, _state must always hold the current identity and chats.
 */
using FenteNia.Core.Backend.Api;
using FenteNia.Core.Backend.Identity;
using FenteNia.Core.Common.Logging;
using FenteNia.Core.Config;
using FenteNia.Core.Runtime.Game;

namespace FenteNia.Core.Backend.Registration;

/// <summary>
/// Registers the server at the backend with the registration_token from fentenia.jsonc.
/// Without a valid identity FenteNia stays offline (no heartbeat, no command polling); a
/// rejected registration_token is remembered in the database as used.
/// </summary>
internal sealed class RegistrationService
{
    /// <summary>A new registration_token is obtained in the chat with /регсервер.</summary>
    private const string NewTokenHint = "get a new registration_token with /регсервер in the chat, put it into fentenia.jsonc and restart FenteNia";

    /// <summary>
    /// Backoff for Unreachable starts at 5 s and doubles after each failure, giving 5, 10, 20, 40,
    /// 60, 60 s. MaxRetryDelay also caps a Retry-After value sent by the backend.
    /// </summary>
    public static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Delay between checks for the engine hostport while registration waits for it.
    /// </summary>
    public static readonly TimeSpan EnginePortRetryDelay = TimeSpan.FromSeconds(5);

    private readonly BackendClient _client;
    private readonly IdentityStore _store;
    private readonly ICoreLog _log;
    private readonly SecretMasker _masker;
    private readonly CoreOptions _options;
    private readonly Uri _apiRoot;
    private readonly Func<CancellationToken, Task<GameServerSnapshot>> _readSnapshot;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Published through Volatile, so other threads reading Identity see the value once Prepare or
    /// Complete has written it. Null means not registered or offline.
    /// </summary>
    private ServerIdentity? _identity;
    private IdentityState _state = IdentityState.Empty;

    public RegistrationService(
        BackendClient client,
        IdentityStore store,
        ICoreLog log,
        SecretMasker masker,
        CoreOptions options,
        Uri apiRoot,
        Func<CancellationToken, Task<GameServerSnapshot>> readSnapshot,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _client = client;
        _store = store;
        _log = log;
        _masker = masker;
        _options = options;
        _apiRoot = apiRoot;
        _readSnapshot = readSnapshot;
        // The default Task.Delay throws when the token is cancelled, which is how the retry loops
        // end on cancellation.
        _delay = delay ?? ((span, token) => Task.Delay(span, token));
    }

    public ServerIdentity? Identity => Volatile.Read(ref _identity);

    /// <summary>
    /// Prepares the registration (identity load + API check). Backend requests come later in
    /// <see cref="RegisterAsync"/>.
    /// </summary>
    public RegistrationDecision Prepare(bool relinkWithNewToken = false)
    {
        // Corrupt covers an unreadable file, an unknown schema version and an invalid identity
        // row. Missing on a new file also creates the schema.
        IdentityLoadResult load = _store.Load();
        if (load.Status == IdentityLoadStatus.Corrupt)
        {
            _log.Error(
                $"Database {_store.FilePath} cannot be used: {load.Error}. " +
                "Move fentenia.db away to register the server again. FenteNia stays offline");
            return RegistrationDecision.Offline;
        }

        if (load.Status == IdentityLoadStatus.Missing)
        {
            _log.Debug($"Database {_store.FilePath}: server is not registered yet");
        }

        // _state is replaced even when there is no identity, so a stored used-token fingerprint is
        // still seen by IsUsed below.
        _state = load.State;
        ServerIdentity? identity = _state.Identity;
        if (identity is not null)
        {
            // The token is registered with the masker before the API check, so it is masked even
            // when this method returns Offline.
            _masker.Register(identity.Token);

            if (!SameApi(identity.ApiRoot, _apiRoot))
            {
                _log.Error(
                    $"Server identity in {_store.FilePath} belongs to API {identity.ApiRoot}, but this FenteNia " +
                    $"build uses {_apiRoot}: the saved server token is not valid there (no heartbeat, no " +
                    "command polling). Install the build for that API, or move fentenia.db away and register " +
                    "again with /регсервер. FenteNia stays offline");
                return RegistrationDecision.Offline;
            }

            Volatile.Write(ref _identity, identity);
            _log.Info($"Server identity loaded: server_id={identity.ServerId}; chats={identity.Chats.Count}; api={identity.ApiRoot}");

            if (_options.HasRegistrationToken)
            {
                // Only with relinkWithNewToken does an unused token start a new link for a server
                // that is already registered. Complete then replaces the identity and chats with
                // the backend's answer.
                if (relinkWithNewToken && !IsUsed(_options.RegistrationToken!))
                {
                    _log.Info("New registration_token in fentenia.jsonc: linking it to the registered server (binds one more chat)");
                    return RegistrationDecision.LinkRequired;
                }

                _log.Info(relinkWithNewToken
                    ? "registration_token in fentenia.jsonc was already used: the server stays registered as it is"
                    : "registration_token in fentenia.jsonc is ignored: the server is already registered (run fentenia_reg to bind another chat with a new token)");
            }

            return RegistrationDecision.Registered;
        }

        if (!_options.HasRegistrationToken)
        {
            _log.Info("registration_token is not set: FenteNia stays offline (no backend requests)");
            return RegistrationDecision.Offline;
        }

        // A token rejected on an earlier run is not sent again until fentenia.jsonc holds a new one.
        if (IsUsed(_options.RegistrationToken!))
        {
            _log.Warn($"registration_token from fentenia.jsonc was already used or rejected: {NewTokenHint}. FenteNia stays offline");
            return RegistrationDecision.Offline;
        }

        // The caller is expected to call RegisterAsync next.
        return RegistrationDecision.LinkRequired;
    }

    public async Task RegisterAsync(CancellationToken cancellationToken)
    {
        // The token comes from the options again, not from Prepare, so calling this without a
        // token throws.
        string registrationToken = _options.RegistrationToken
            ?? throw new InvalidOperationException("RegisterAsync без registration_token.");

        (ServerEndpoint endpoint, string? hostname) = await ResolveEndpointAsync(cancellationToken).ConfigureAwait(false);

        var request = new LinkRequest(registrationToken, endpoint.Ip, endpoint.Port, hostname);
        // retryDelay is shared by Unreachable and by RateLimited without Retry-After, but only
        // Unreachable doubles it. It is never reset inside the loop.
        TimeSpan retryDelay = InitialRetryDelay;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            _log.Info($"Registering server at {_apiRoot}: ip={request.Ip}; port={request.Port}; hostname={request.Hostname ?? "?"}");

            BackendResult<LinkResponse> result = await _client.LinkAsync(request, cancellationToken).ConfigureAwait(false);

            switch (result.Outcome)
            {
                case BackendOutcome.Ok:
                    Complete(result.Value!, registrationToken);
                    return;

                // A permanent refusal: the fingerprint is persisted, so Prepare returns Offline
                // for this token until fentenia.jsonc holds another one.
                case BackendOutcome.Unauthorized or BackendOutcome.Forbidden or BackendOutcome.Rejected:
                    RememberUsedToken(registrationToken);
                    _log.Error($"Registration rejected by backend ({result.Describe()}): {NewTokenHint}");
                    return;

                // The token is not recorded here, so the same token can be sent again after the
                // address in fentenia.jsonc is corrected.
                case BackendOutcome.Invalid:
                    _log.Error($"Registration request is invalid ({result.Describe()}): check address in fentenia.jsonc and restart FenteNia");
                    return;

                case BackendOutcome.Unreachable:
                    _log.Warn($"Registration: backend unreachable ({result.Describe()}); retry in {retryDelay.TotalSeconds:0} s");
                    await _delay(retryDelay, cancellationToken).ConfigureAwait(false);
                    // The doubling is capped in ticks, so 40 s becomes 60 s instead of 80 s.
                    retryDelay = TimeSpan.FromTicks(Math.Min(retryDelay.Ticks * 2, MaxRetryDelay.Ticks));
                    break;

                case BackendOutcome.RateLimited:
                    // A positive Retry-After is used but capped, so 90 s becomes 60 s. A missing
                    // or zero value falls back to the current retryDelay without doubling it.
                    TimeSpan wait = result.RetryAfter is { } retryAfter && retryAfter > TimeSpan.Zero
                        ? TimeSpan.FromTicks(Math.Min(retryAfter.Ticks, MaxRetryDelay.Ticks))
                        : retryDelay;
                    _log.Warn($"Registration: rate limited ({result.Describe()}); retry in {wait.TotalSeconds:0} s");
                    await _delay(wait, cancellationToken).ConfigureAwait(false);
                    break;

                default:
                    // Whether the backend consumed the token is unknown here, so nothing is recorded as used.
                    _log.Error(
                        $"Registration outcome is unknown ({result.Outcome}: {result.Describe()}); the token may have been consumed. " +
                        $"If the chat shows '✅ Сервер зарегистрирован' or registration keeps failing: {NewTokenHint}");
                    return;
            }
        }
    }

    /// <summary>
    /// Forgets the server: deletes the stored identity without calling the backend.
    /// </summary>
    public bool Reset()
    {
        // Returns false when no file existed. Clearing _state keeps a later RememberUsedToken from
        // writing the forgotten identity back.
        bool deleted = _store.Delete();
        _state = IdentityState.Empty;
        Volatile.Write(ref _identity, null);
        return deleted;
    }

    /// <summary>
    /// Only fingerprints are compared; the raw token is never stored.
    /// </summary>
    private bool IsUsed(string registrationToken) =>
        string.Equals(_state.UsedRegistrationTokenSha256, RegistrationTokenFingerprint.Compute(registrationToken), StringComparison.Ordinal);

    private void Complete(LinkResponse response, string registrationToken)
    {
        // Register the token before we ever touch it again (logs, the identity string itself).
        if (!string.IsNullOrEmpty(response.Token))
        {
            _masker.Register(response.Token);
        }

        // The pattern is not > 0 rejects both a null and a non-positive ServerId. The token was
        // already masked above even if the response is rejected here.
        if (!response.Success || string.IsNullOrEmpty(response.Token) || response.ServerId is not > 0)
        {
            string reason = response.Success
                ? "response has no token or server_id"
                : "success=false" + (string.IsNullOrEmpty(response.Error) ? string.Empty : ": " + response.Error);
            _log.Error($"Registration failed: {reason}. {NewTokenHint}");
            return;
        }

        // Missing chats become an empty list, and null fields become empty strings, because the
        // chats columns are NOT NULL.
        IReadOnlyList<ChatBinding> chats = (response.Chats ?? Array.Empty<LinkedChat>())
            .Select(chat => new ChatBinding(chat.ChatId, chat.Alias ?? string.Empty, chat.ChatName ?? string.Empty, chat.Platform ?? string.Empty))
            .ToList();

        // ApiRoot is the current _apiRoot, so SameApi in the next Prepare matches.
        var identity = new ServerIdentity(response.ServerId!.Value, response.Token!, _apiRoot, DateTimeOffset.UtcNow, chats);

        ServerIdentity? previous = Identity;
        if (previous is not null && previous.ServerId != identity.ServerId)
        {
            _log.Warn(
                $"Backend returned another server: server_id {previous.ServerId} → {identity.ServerId} " +
                "(the server address has changed?)");
        }

        // The whole state is replaced. The new fingerprint overwrites any earlier one, so a relink
        // with this token is later seen as used.
        _state = new IdentityState(identity, RegistrationTokenFingerprint.Compute(registrationToken));
        // The identity is published before saving, so it stays in effect for this run even if the
        // save below fails.
        Volatile.Write(ref _identity, identity);

        try
        {
            _store.Save(_state);
            _log.Info($"Server registered: server_id={identity.ServerId}; chats={chats.Count}; state saved to {_store.FilePath}");
        }
        catch (Exception ioError) when (ioError is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught here. The log tells the user to use a new
            // token, because the one just used is not recorded on disk.
            _log.Error(
                $"Server registered (server_id={identity.ServerId}), but state could not be saved to {_store.FilePath}: " +
                $"{ioError.Message}. The identity is kept only until restart; fix the data directory, then: {NewTokenHint}");
        }

        foreach (ChatBinding chat in chats)
        {
            _log.Info($"Bound chat: alias={chat.Alias}; platform={chat.Platform}; name={chat.Name}; chat_id={chat.ChatId}");
        }
    }

    /// <summary>
    /// Waits until the configured address or the engine hostport gives an endpoint; the engine
    /// hostname is trimmed and cut to 256 characters.
    /// </summary>
    private async Task<(ServerEndpoint Endpoint, string? Hostname)> ResolveEndpointAsync(CancellationToken cancellationToken)
    {
        // Makes sure the wait is logged only once, not on every 5 s pass.
        bool reportedWaiting = false;

        while (true)
        {
            GameServerSnapshot? snapshot;
            try
            {
                // Any failure other than cancellation of the caller's token counts as having no
                // snapshot yet. This includes an OperationCanceledException that comes from
                // another source.
                snapshot = await _readSnapshot(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception probeFailure) when (probeFailure is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // A failed read counts as no snapshot yet.
                snapshot = null;
            }

            // With an address in fentenia.jsonc this returns on the first pass, whatever the
            // snapshot holds.
            ServerEndpoint? endpoint = ServerEndpointPolicy.Resolve(_options.Address, snapshot?.Port);
            // Null here means no configured address and an engine port that is missing or outside
            // the ServerAddress port range.
            if (endpoint is not null)
            {
                string? hostname = string.IsNullOrWhiteSpace(snapshot?.Hostname) ? null : snapshot!.Hostname!.Trim();
                // For example, "  My Server  " is sent as "My Server", and a 300-character
                // hostname is cut to its first 256 characters. A blank hostname is sent as null.
                return (endpoint, hostname is not null && hostname.Length > 256 ? hostname[..256] : hostname);
            }

            if (!reportedWaiting)
            {
                reportedWaiting = true;
                _log.Info("Registration waits for the engine hostport (no address in fentenia.jsonc)");
            }

            // Fixed 5 s interval with no backoff, until an endpoint appears or cancellation
            // throws.
            await _delay(EnginePortRetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    private void RememberUsedToken(string registrationToken)
    {
        // The with copy keeps the current identity and chats, so Save rewrites them unchanged and
        // only adds the fingerprint.
        _state = _state with { UsedRegistrationTokenSha256 = RegistrationTokenFingerprint.Compute(registrationToken) };

        try
        {
            _store.Save(_state);
        }
        catch (Exception ioError) when (ioError is IOException or UnauthorizedAccessException)
        {
            _log.Warn($"Could not save state to {_store.FilePath}: {ioError.Message}");
        }
    }

    /// <summary>
    /// A server token issued for one API must not be reused for another one.
    /// </summary>
    internal static bool SameApi(Uri saved, Uri current) =>
        string.Equals(Normalize(saved), Normalize(current), StringComparison.Ordinal);

    private static string Normalize(Uri root) => (root.Scheme + "://" + root.Authority).ToLowerInvariant() + root.AbsolutePath.TrimEnd('/');
}
