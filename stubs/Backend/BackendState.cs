// Part of the backend stand-in (see Program.cs): servers, chats, tokens and commands, in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace FenteNia.Stubs.Backend;

public sealed record LinkBody(string? Token, string? Ip, int Port, string? Hostname);

public sealed record HandledBody(List<long>? CommandIds);

public sealed record TokenBody(long ChatId, string? Alias, string? ChatName, string? Platform);

public sealed record CommandBody(long ServerId, long ChatId, string? Type, JsonElement? Payload, string? UserName);

internal sealed class BackendState
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (long ChatId, bool Used)> _tokens = [];
    private readonly Dictionary<long, Chat> _chats = [];
    private readonly List<Server> _servers = [];
    private long _nextServer = 1;
    private long _nextCommand = 1;
    private long _nextCache = 1;

    /// <summary>Plays a chat's registration command: a one-time token bound to that chat.</summary>
    public IResult IssueToken(TokenBody body)
    {
        lock (_gate)
        {
            var chat = _chats.TryGetValue(body.ChatId, out var known) ? known : _chats[body.ChatId] = new Chat(body.ChatId);
            chat.Alias = body.Alias ?? chat.Alias ?? $"chat{body.ChatId}";
            chat.Name = body.ChatName ?? chat.Name ?? chat.Alias;
            chat.Platform = body.Platform ?? chat.Platform ?? "telegram";
            var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            _tokens[token] = (chat.Id, false);
            return Results.Ok(new { token });
        }
    }

    public IResult Link(LinkBody body, IPAddress? caller)
    {
        lock (_gate)
        {
            if (body.Token is null || !_tokens.TryGetValue(body.Token, out var token) || token.Used)
                return Results.Json(new { error = "unknown or used registration token" }, statusCode: 401);
            if (body.Port is < 1 or > 65535 || string.IsNullOrWhiteSpace(body.Ip) || !IPAddress.TryParse(body.Ip, out _))
                return Results.Json(new { error = "ip and port are required" }, statusCode: 422);

            _tokens[body.Token] = (token.ChatId, true);
            var ip = body.Ip == "0.0.0.0" ? (caller?.IsIPv4MappedToIPv6 == true ? caller.MapToIPv4() : caller)?.ToString() ?? body.Ip : body.Ip;
            var server = _servers.FirstOrDefault(known => known.Ip == ip && known.Port == body.Port);
            if (server is null)
            {
                server = new Server(_nextServer++, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)), ip, body.Port);
                _servers.Add(server);
            }
            server.Hostname = body.Hostname ?? server.Hostname;
            if (!server.Chats.Contains(token.ChatId))
                server.Chats.Add(token.ChatId);

            return Results.Ok(new
            {
                success = true,
                token = server.Token,
                server_id = server.Id,
                chats = server.Chats.Select(id => _chats[id]).Select(chat => new
                {
                    chat_id = chat.Id, alias = chat.Alias, chat_name = chat.Name, platform = chat.Platform,
                }),
            });
        }
    }

    /// <summary>Runs <paramref name="handle"/> for the server whose token the Bearer header carries; 401 otherwise.</summary>
    public IResult Authorized(HttpContext http, Func<Server, IResult> handle)
    {
        var header = http.Request.Headers.Authorization.ToString();
        lock (_gate)
        {
            var server = header.StartsWith("Bearer ", StringComparison.Ordinal)
                ? _servers.FirstOrDefault(known => known.Token == header["Bearer ".Length..])
                : null;
            return server is null
                ? Results.Json(new { error = "invalid server token" }, statusCode: 401)
                : handle(server);
        }
    }

    public IResult Cache(Server server, JsonElement body)
    {
        server.LastHeartbeat = body.Clone();
        server.HeartbeatAt = DateTimeOffset.UtcNow;
        return Results.Ok(new { ok = true, cache_id = _nextCache++ });
    }

    public IResult Commands(Server server)
        => Results.Ok(new
        {
            data = server.Commands.Select(command => new
            {
                id = command.Id, type = command.Type, payload = command.Payload, platform = command.Chat.Platform,
                chat_id = command.Chat.Id, chat_name = command.Chat.Name, user_name = command.UserName,
            }),
        });

    public IResult Handled(Server server, HandledBody body)
    {
        server.Commands.RemoveAll(command => body.CommandIds?.Contains(command.Id) == true);
        return Results.Ok(new { status = "ok" });
    }

    public IResult Status(Server server, JsonElement body)
    {
        if (!body.TryGetProperty("chat_id", out var id) || !id.TryGetInt64(out var chatId) || !server.Chats.Contains(chatId))
            return Results.Json(new { error = "chat is not bound to this server" }, statusCode: 403);
        _chats[chatId].Received.Add(new { server_id = server.Id, at = DateTimeOffset.UtcNow, status = body.Clone() });
        return Results.Ok(new { success = true });
    }

    /// <summary>Plays a chat user's command for a server the chat is bound to.</summary>
    public IResult Queue(CommandBody body)
    {
        lock (_gate)
        {
            var server = _servers.FirstOrDefault(known => known.Id == body.ServerId);
            if (server is null || !server.Chats.Contains(body.ChatId) || string.IsNullOrWhiteSpace(body.Type))
                return Results.Json(new { error = "type, and a server the chat is bound to, are required" }, statusCode: 400);
            var command = new Command(_nextCommand++, body.Type, body.Payload, _chats[body.ChatId], body.UserName ?? "admin");
            server.Commands.Add(command);
            return Results.Ok(new { id = command.Id });
        }
    }

    public IResult ListChats()
    {
        lock (_gate)
            return Results.Ok(_chats.Values.Select(chat => new
            {
                chat_id = chat.Id, alias = chat.Alias, chat_name = chat.Name, platform = chat.Platform, received = chat.Received.ToList(),
            }).ToList());
    }

    public IResult ListServers()
    {
        lock (_gate)
            return Results.Ok(_servers.Select(server => new
            {
                server_id = server.Id, ip = server.Ip, port = server.Port, hostname = server.Hostname, chats = server.Chats.ToList(),
                last_heartbeat = server.LastHeartbeat, heartbeat_at = server.HeartbeatAt, pending_commands = server.Commands.Count,
            }).ToList());
    }

    internal sealed class Chat(long id)
    {
        public long Id { get; } = id;
        public string? Alias { get; set; }
        public string? Name { get; set; }
        public string? Platform { get; set; }
        public List<object> Received { get; } = [];
    }

    internal sealed class Server(long id, string token, string ip, int port)
    {
        public long Id { get; } = id;
        public string Token { get; } = token;
        public string Ip { get; } = ip;
        public int Port { get; } = port;
        public string? Hostname { get; set; }
        public List<long> Chats { get; } = [];
        public JsonElement? LastHeartbeat { get; set; }
        public DateTimeOffset? HeartbeatAt { get; set; }
        public List<Command> Commands { get; } = [];
    }

    internal sealed record Command(long Id, string Type, JsonElement? Payload, Chat Chat, string UserName);
}
