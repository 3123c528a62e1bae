namespace FenteNia.CS2.SDK;

/// <summary>
/// FenteNia event, which represents the events that the core can send to SDK consumers
/// </summary>
public abstract record FenteNiaEvent;
