/*
 * Enums naming a registration result and where a server endpoint came from.
 */
namespace FenteNia.Core.Backend.Registration;

internal enum RegistrationDecision
{
    Registered,
    LinkRequired,
    Offline
}

internal enum ServerEndpointSource
{
    None,
    Config,
    Engine
}
