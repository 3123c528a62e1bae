namespace FenteNia.Core.Runtime;

/// <summary>The host runtime's name and version, for the log.</summary>
public sealed record RuntimeInfo(string Name, string Version);

/// <summary>Folders the host gives the core: configuration files, the identity database and day logs.</summary>
public sealed record RuntimePaths(string Config, string Data, string Logs);
