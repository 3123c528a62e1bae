namespace FenteNia.Core.Runtime.Commands;

/// <summary>A console command the core registers; the handler runs on the game thread.</summary>
public sealed record ConsoleCommandDefinition(string Name, string Description, Action<ConsoleCommandCall> Handler);
