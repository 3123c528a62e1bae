// How a module author uses the SDK's contract types: a command as the core hands it in, and the
// results a handler gives back. Run: dotnet run --project examples/SdkExample
using FenteNia.CS2.SDK;

var command = new IncomingCommand
{
    Ref = new CommandRef("cmd-42"),
    Type = "status",
    Payload = "{}",
    Chat = new ChatRef { Id = 1001, Platform = "telegram", Name = "Clan chat", Alias = "clan" },
    UserName = "alice",
};

CommandResult Handle(IncomingCommand incoming) => incoming.Type switch
{
    "status" => CommandResult.Handled,
    "top" => CommandResult.Failed("no statistics yet"),
    _ => CommandResult.Unsupported,
};

Console.WriteLine($"{command.Ref.Value} from {command.Chat.Platform}/{command.Chat.Alias}: {Handle(command).Status}");
Console.WriteLine($"top: {Handle(command with { Type = "top" })}");
Console.WriteLine($"rank: {Handle(command with { Type = "rank" }).Status}");

foreach (var (name, make) in new (string, Action)[]
         {
             ("blank CommandRef", () => _ = new CommandRef(" ")),
             ("Failed without a reason", () => _ = CommandResult.Failed("")),
         })
{
    try
    {
        make();
        Console.WriteLine($"{name}: accepted");
    }
    catch (ArgumentException exception)
    {
        Console.WriteLine($"{name}: refused ({exception.GetType().Name})");
    }
}
