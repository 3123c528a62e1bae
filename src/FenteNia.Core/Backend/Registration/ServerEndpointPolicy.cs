using FenteNia.Core.Config;

namespace FenteNia.Core.Backend.Registration;

/// <summary>The endpoint registration sends to the backend, and how it was chosen.</summary>
internal sealed record ServerEndpoint(string Ip, int Port, ServerEndpointSource Source)
{
    /// <summary>The endpoint as "ip:port".</summary>
    public string Address => $"{Ip}:{Port}";
}

/// <summary>
/// Endpoint resolution for link registration, in order of precedence: an explicit address from
/// fentenia.jsonc wins; otherwise the engine hostport. The engine contributes the hostport, never
/// the IP: <see cref="BackendResolvedIp"/> makes the backend resolve the caller's public IP.
/// </summary>
internal static class ServerEndpointPolicy
{
    /// <summary>Asks the backend to substitute the caller's known public IP for this link.</summary>
    public const string BackendResolvedIp = "0.0.0.0";

    /// <summary>
    /// Returns the endpoint to register, or null when neither the configured address nor the
    /// engine hostport defines one yet (the caller waits for the engine to bind).
    /// </summary>
    public static ServerEndpoint? Resolve(ServerAddress? configured, int? enginePort)
    {
        // A configured address is used as given, and the engine port is not consulted.
        if (configured is not null)
        {
            return new ServerEndpoint(configured.Ip.ToString(), configured.Port, ServerEndpointSource.Config);
        }

        // A missing port, or one below 1000 such as 0, means no usable hostport yet. The caller
        // checks again later.
        if (enginePort is not (>= ServerAddress.MinPort and <= ServerAddress.MaxPort))
        {
            return null;
        }

        return new ServerEndpoint(BackendResolvedIp, enginePort.Value, ServerEndpointSource.Engine);
    }
}
