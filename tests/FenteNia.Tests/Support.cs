using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenteNia.Core.Runtime;
using FenteNia.Core.Runtime.Commands;
using FenteNia.Core.Runtime.Game;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenteNia.Tests;

/// <summary>A temporary folder, removed on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// The folder is created, with a unique name, when the instance is constructed.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("fentenia-").FullName;

    public string Sub(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>
/// A backend on a local HTTP listener that keeps tokens, commands, replies and heartbeats in memory.
/// <see cref="Override"/> answers a path in its place (status, JSON body, Retry-After).
/// </summary>
internal sealed class FakeBackend : IDisposable
{
    /// <summary>
    /// The fake issues this token on link and then requires it as the bearer token on every other
    /// path.
    /// </summary>
    public const string ServerToken = "server-token-0123456789";

    private readonly HttpListener _listener = new();
    /// <summary>
    /// _gate guards Tokens and all the lists, which the serve loop changes on a pool thread while
    /// tests read them through Read.
    /// </summary>
    private readonly object _gate = new();

    public FakeBackend()
    {
        // Binding port 0 on loopback makes the system pick a free port. The probe is stopped so
        // the HTTP listener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        Root = new Uri($"http://127.0.0.1:{port}/api/v1/");
        // The serve loop runs in the background and ends when the listener is closed.
        _ = Task.Run(ServeAsync);
    }

    public Uri Root { get; }

    /// <summary>Registration token → chat it binds; a used token is removed.</summary>
    public Dictionary<string, long> Tokens { get; } = [];

    public List<long> BoundChats { get; } = [];

    public List<JsonObject> Commands { get; } = [];

    public List<long> Acknowledged { get; } = [];

    public List<JsonNode> Replies { get; } = [];

    public List<JsonNode> Heartbeats { get; } = [];

    /// <summary>
    /// A concurrent queue needs no lock. It records every request path, including those answered by
    /// Override.
    /// </summary>
    public ConcurrentQueue<string> Paths { get; } = new();

    /// <summary>
    /// A null result from Override falls through to the normal Handle logic.
    /// </summary>
    public Func<string, (int Status, string Body, string? RetryAfter)?>? Override { get; set; }

    /// <summary>
    /// The default chat 1001 matches the chat bound by the tests' first token.
    /// </summary>
    public void Queue(long id, string type, object? payload = null, long chatId = 1001)
    {
        lock (_gate)
            Commands.Add(new JsonObject
            {
                ["id"] = id, ["type"] = type, ["payload"] = payload is null ? null : JsonSerializer.SerializeToNode(payload),
                ["platform"] = "telegram", ["chat_id"] = chatId,
            });
    }

    /// <summary>
    /// The delegate runs under the lock, so a test sees the lists and the token map in a state
    /// consistent with the serve loop. Test code writes through it too.
    /// </summary>
    public T Read<T>(Func<FakeBackend, T> read)
    {
        lock (_gate)
            return read(this);
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Closing the listener makes this call throw, which ends the loop.
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // The path is taken relative to Root, so "/api/v1/commands" becomes "commands".
            var path = context.Request.Url!.AbsolutePath[Root.AbsolutePath.Length..];
            Paths.Enqueue(path);
            // An empty request body is parsed as the JSON literal null.
            var body = JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync() is { Length: > 0 } text ? text : "null");
            // Override is invoked outside the lock. Only Handle takes _gate.
            var (status, reply, retryAfter) = Override?.Invoke(path) ?? Handle(path, context.Request.Headers["Authorization"], body);
            if (retryAfter is not null)
                context.Response.AddHeader("Retry-After", retryAfter);
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(reply);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int, string, string?) Handle(string path, string? authorization, JsonNode? body)
    {
        lock (_gate)
        {
            if (path == "link")
            {
                var token = body?["token"]?.GetValue<string>() ?? string.Empty;
                // A token works only once, because Remove takes it out of the map.
                if (!Tokens.Remove(token, out var chat))
                    return (401, """{"error":"invalid_token"}""", null);
                BoundChats.Add(chat);
                // The reply lists every chat bound so far, not just the new one.
                var chats = new JsonArray(BoundChats.Select(id => (JsonNode)new JsonObject
                {
                    ["chat_id"] = id, ["alias"] = $"chat{id}", ["chat_name"] = $"Chat {id}", ["platform"] = "telegram",
                }).ToArray());
                return (200, new JsonObject { ["success"] = true, ["token"] = ServerToken, ["server_id"] = 7, ["chats"] = chats }.ToJsonString(), null);
            }

            // Every path other than link requires the server token.
            if (authorization != "Bearer " + ServerToken)
                return (401, """{"error":"invalid_api_key"}""", null);

            switch (path)
            {
                case "cache":
                    Heartbeats.Add(body!);
                    return (200, """{"ok":true,"cache_id":1}""", null);
                case "commands":
                    // Stored nodes are deep-cloned, because a JsonNode can have only one parent
                    // and adding the originals to a new array would throw.
                    return (200, new JsonObject { ["data"] = new JsonArray(Commands.Select(command => command.DeepClone()).ToArray()) }.ToJsonString(), null);
                case "handled":
                    var ids = body!["command_ids"]!.AsArray().Select(id => id!.GetValue<long>()).ToList();
                    Acknowledged.AddRange(ids);
                    // Acknowledged commands are removed so later polls no longer return them. Ids
                    // are appended as received, so repeated ids would show up twice.
                    Commands.RemoveAll(command => ids.Contains(command["id"]!.GetValue<long>()));
                    return (200, """{"status":"ok"}""", null);
                case "status":
                    Replies.Add(body!);
                    return (200, """{"success":true}""", null);
                default:
                    return (404, "{}", null);
            }
        }
    }
}

/// <summary>
/// IFenteNiaRuntime double: folders in a temp dir, log lines kept, a frame right after every
/// subscription, a fixed server, commands invoked by name, server commands recorded.
/// </summary>
internal sealed class TestRuntime : IFenteNiaRuntime, IRuntimeLogSink, IFrameSource, IGameStateReader, IConsoleCommandRegistry, IServerCommandExecutor
{
    public static readonly GameServerSnapshot Server = new("Test server", "de_dust2", 10, 2, 1, 27015);

    public static readonly IReadOnlyList<GamePlayer> Players =
    [
        new(0, "Alice", GameTeam.Terrorist, 5, 1, TimeSpan.FromSeconds(75), false, 1),
        new(1, "BOT Kim", GameTeam.CounterTerrorist, 2, 2, null, true, 2),
    ];

    public TestRuntime(string root)
    {
        Paths = new RuntimePaths(System.IO.Path.Combine(root, "config"), System.IO.Path.Combine(root, "data"), System.IO.Path.Combine(root, "logs"));
    }

    public ConcurrentQueue<string> Lines { get; } = new();

    public Dictionary<string, Action<ConsoleCommandCall>> Registered { get; } = [];

    public ConcurrentQueue<string> Executed { get; } = new();

    public RuntimeInfo Info { get; } = new("test", "1");

    public RuntimePaths Paths { get; }

    public IRuntimeLogSink Log => this;

    public IFrameSource Frames => this;

    public IGameStateReader State => this;

    public IConsoleCommandRegistry Commands => this;

    public IServerCommandExecutor ServerCommands => this;

    public void Write(RuntimeLogLevel level, string message) => Lines.Enqueue($"{level}: {message}");

    /// <summary>
    /// onFrame runs once right away on the thread pool, and the returned handle does nothing on
    /// dispose.
    /// </summary>
    public IDisposable Subscribe(Action onFrame)
    {
        _ = Task.Run(onFrame);
        return new Handle(() => { });
    }

    public GameServerSnapshot ReadServer() => Server;

    public GameStatusSnapshot ReadStatus() => new(Server, Players);

    public IDisposable Register(ConsoleCommandDefinition command)
    {
        // Dictionary.Add throws on a second registration of the same name. The handle removes the
        // entry by name.
        Registered.Add(command.Name, command.Handler);
        return new Handle(() => Registered.Remove(command.Name));
    }

    public void Execute(string command) => Executed.Enqueue(command);

    public void Run(string name, bool fromServerConsole = true, params string[] arguments)
        => Registered[name](new ConsoleCommandCall(name, arguments, fromServerConsole));

    public bool Logged(string text) => Lines.Any(line => line.Contains(text, StringComparison.Ordinal));

    private sealed class Handle(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}

/// <summary>A runtime log sink that keeps the text.</summary>
internal sealed class CollectingLog : IRuntimeLogSink
{
    public string Text { get; private set; } = string.Empty;

    /// <summary>
    /// The level is dropped, and only message text is kept.
    /// </summary>
    public void Write(RuntimeLogLevel level, string message) => Text += message + "\n";
}

internal static class DayLog
{
    /// <summary>The day file in <paramref name="logsDirectory"/>, read while it may still be open; empty when there is none.</summary>
    public static string Read(string logsDirectory)
    {
        // SingleOrDefault throws if the folder holds more than one file. A missing folder or file
        // yields an empty string.
        var file = Directory.Exists(logsDirectory) ? Directory.GetFiles(logsDirectory).SingleOrDefault() : null;
        if (file is null)
            return string.Empty;
        // FileShare.ReadWrite lets the file be read while the logger still holds it open for
        // writing.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}

internal static class Wait
{
    /// <summary>Polls <paramref name="condition"/> for up to ten seconds.</summary>
    public static async Task For(Func<bool> condition, string what)
    {
        // Up to 1000 checks with a 10 ms delay between them, about ten seconds.
        for (var i = 0; i < 1000 && !condition(); i++)
            await Task.Delay(10);
        // The condition is checked once more after the loop, so a condition that became true
        // during the last delay still passes.
        Assert.True(condition(), "timed out waiting for " + what);
    }
}
