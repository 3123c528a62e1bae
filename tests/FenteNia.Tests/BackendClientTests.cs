/*
 * Checks the backend HTTP client and the registration service against an in-process fake backend.
 * The client tests swap the fake's per-request override to force each status code, then read back
 * the mapped outcome, error text and Retry-After. They also point a second client at a just-freed
 * local port to get a connection failure. The registration tests keep a real identity store in a
 * temp folder, so a second service over the same folder shows what the first one saved. They also
 * inject a delay function that records each backoff and cancels from the third wait on.
 */
using System.Net;
using System.Net.Sockets;
using FenteNia.Core.Backend;
using FenteNia.Core.Backend.Api;
using FenteNia.Core.Backend.Identity;
using FenteNia.Core.Backend.Registration;
using FenteNia.Core.Common.Logging;
using FenteNia.Core.Config;

namespace FenteNia.Tests;

public sealed class BackendClientTests
{
    [Fact]
    public async Task Replies_map_to_outcomes_with_the_error_and_retry_after()
    {
        using var backend = new FakeBackend();
        using var client = new BackendClient(backend.Root);
        // Each call replaces the override before requesting, so every reply is forced
        // independently of the earlier ones.
        async Task<BackendResult<CommandsResponse>> Answer(int status, string body, string? retryAfter = null)
        {
            backend.Override = _ => (status, body, retryAfter);
            return await client.GetCommandsAsync("t", CancellationToken.None);
        }

        var ok = await Answer(200, """{"data":[{"id":5,"type":"status","platform":"telegram","chat_id":1}]}""");
        var unauthorized = await Answer(401, """{"error":"invalid_api_key"}""");
        var limited = await Answer(429, "{}", "42");
        var serverError = await Answer(503, "oops");
        var invalid = await Answer(422, "{}");
        // A 200 whose body is not JSON must map to InvalidResponse rather than Ok.
        var garbage = await Answer(200, "<html>");

        Assert.Equal((BackendOutcome.Ok, 5L), (ok.Outcome, ok.Value!.Data[0].Id));
        Assert.Equal((BackendOutcome.Unauthorized, "HTTP 401: invalid_api_key"), (unauthorized.Outcome, unauthorized.Describe()));
        Assert.Equal((BackendOutcome.RateLimited, TimeSpan.FromSeconds(42)), (limited.Outcome, limited.RetryAfter));
        Assert.Equal(BackendOutcome.ServerError, serverError.Outcome);
        Assert.Equal(BackendOutcome.Invalid, invalid.Outcome);
        Assert.Equal(BackendOutcome.InvalidResponse, garbage.Outcome);
    }

    [Fact]
    public async Task Requests_carry_the_bearer_token_and_a_closed_port_is_unreachable()
    {
        using var backend = new FakeBackend();
        using var client = new BackendClient(backend.Root);
        // Binding port 0 lets the OS pick a free port; stopping the listener at once leaves
        // nothing listening there, so requests to it fail to connect.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closed = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/v1/");
        probe.Stop();
        using var nowhere = new BackendClient(closed);

        var wrongToken = await client.GetCommandsAsync("other", CancellationToken.None);
        var rightToken = await client.AckCommandsAsync([1], FakeBackend.ServerToken, CancellationToken.None);
        var unreachable = await nowhere.GetCommandsAsync("t", CancellationToken.None);

        Assert.Equal(BackendOutcome.Unauthorized, wrongToken.Outcome);
        Assert.Equal("ok", rightToken.Value!.Status);
        Assert.Equal(BackendOutcome.Unreachable, unreachable.Outcome);
        // Only requests that reached the fake are recorded, so the 401 fetch and the ack appear
        // and the unreachable call does not.
        Assert.Equal(["commands", "handled"], backend.Paths);
    }
}

public sealed class RegistrationServiceTests
{
    private static readonly Task<Core.Runtime.Game.GameServerSnapshot> Snapshot = Task.FromResult(TestRuntime.Server);

    /// <summary>
    /// Without a delays list every wait completes at once; with one, each span is recorded and the
    /// third and later waits return a cancelled task, ending a retry loop after exactly three
    /// backoffs.
    /// </summary>
    private static RegistrationService Service(FakeBackend backend, string data, string token, List<TimeSpan>? delays = null, Uri? root = null)
        => new(new BackendClient(root ?? backend.Root), new IdentityStore(data), new CoreLog(new TestRuntime(data), null, new SecretMasker(), false),
            new SecretMasker(), new CoreOptions { RegistrationToken = token }, backend.Root, _ => Snapshot,
            (span, _) =>
            {
                delays?.Add(span);
                return delays is { Count: >= 3 } ? Task.FromCanceled(new CancellationToken(true)) : Task.CompletedTask;
            });

    [Fact]
    public async Task A_valid_token_registers_and_saves_the_identity_with_its_chats()
    {
        using var dir = new TempDir();
        using var backend = new FakeBackend();
        backend.Tokens["reg-1"] = 1001;
        var service = Service(backend, dir.Path, "reg-1");

        Assert.Equal(RegistrationDecision.LinkRequired, service.Prepare());
        await service.RegisterAsync(CancellationToken.None);

        var saved = new IdentityStore(dir.Path).Load().State.Identity!;
        Assert.Equal((7L, FakeBackend.ServerToken), (saved.ServerId, saved.Token));
        Assert.Equal(1001L, Assert.Single(saved.Chats).ChatId);
        // A fresh service over the same folder finds the saved identity and reports Registered.
        Assert.Equal(RegistrationDecision.Registered, Service(backend, dir.Path, "reg-1").Prepare());
    }

    [Fact]
    public async Task A_rejected_token_is_remembered_so_the_next_start_stays_offline()
    {
        using var dir = new TempDir();
        using var backend = new FakeBackend();
        var service = Service(backend, dir.Path, "reg-unknown");

        service.Prepare();
        await service.RegisterAsync(CancellationToken.None);

        Assert.Null(service.Identity);
        Assert.Equal(RegistrationDecision.Offline, Service(backend, dir.Path, "reg-unknown").Prepare());
        // The remembered rejection is tied to the token: the same token stays Offline, while a new
        // one asks for a link again.
        Assert.Equal(RegistrationDecision.LinkRequired, Service(backend, dir.Path, "reg-new").Prepare());
    }

    [Fact]
    public async Task An_unreachable_backend_is_retried_with_a_doubling_backoff()
    {
        using var dir = new TempDir();
        using var backend = new FakeBackend();
        var delays = new List<TimeSpan>();
        // Nothing is expected to answer on loopback port 1, so every attempt is Unreachable and
        // the waits double 5, 10, 20 seconds until the injected cancel.
        var service = Service(backend, dir.Path, "reg-1", delays, new Uri("http://127.0.0.1:1/api/v1/"));

        service.Prepare();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.RegisterAsync(CancellationToken.None));

        Assert.Equal([5, 10, 20], delays.Select(delay => delay.TotalSeconds));
    }
}
