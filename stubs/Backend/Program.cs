// Stand-in for the chat backend (the Telegram/Discord bots' server), which is not rebuilt here: a
// plain in-memory ASP.NET Core server on localhost over HTTPS, at the API root that the core's
// buildsettings.jsonc names. It makes a self-signed certificate for localhost at start and writes it
// (PEM) to the path given as the first argument, for the plug-in process's SSL_CERT_FILE.
// Besides the wire API (link, cache, commands, handled, status) it has an admin surface that plays
// the chats: /admin/tokens, /admin/commands, /admin/chats, /admin/servers (see the README).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using FenteNia.Core.Config;
using FenteNia.Stubs.Backend;

var root = BuildSettings.ApiRoot;
var certPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(".run", "backend-cert.pem"));
Directory.CreateDirectory(Path.GetDirectoryName(certPath)!);
File.Delete(certPath);

using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
names.AddIpAddress(IPAddress.Loopback);
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(root.Port, listen => listen.UseHttps(certificate)));
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var state = new BackendState();

var api = app.MapGroup(root.AbsolutePath.TrimEnd('/'));
api.MapPost("/link", (LinkBody body, HttpContext http) => state.Link(body, http.Connection.RemoteIpAddress));
api.MapPost("/cache", (JsonElement body, HttpContext http) => state.Authorized(http, server => state.Cache(server, body)));
api.MapGet("/commands", (HttpContext http) => state.Authorized(http, state.Commands));
api.MapPost("/handled", (HandledBody body, HttpContext http) => state.Authorized(http, server => state.Handled(server, body)));
api.MapPost("/status", (JsonElement body, HttpContext http) => state.Authorized(http, server => state.Status(server, body)));

app.MapPost("/admin/tokens", (TokenBody body) => state.IssueToken(body));
app.MapPost("/admin/commands", (CommandBody body) => state.Queue(body));
app.MapGet("/admin/chats", state.ListChats);
app.MapGet("/admin/servers", state.ListServers);

app.Lifetime.ApplicationStarted.Register(() =>
{
    File.WriteAllText(certPath, certificate.ExportCertificatePem());
    Console.WriteLine($"[backend] listening on {root} (certificate: {certPath})");
});
app.Run();
