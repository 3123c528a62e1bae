namespace FenteNia.Core.Backend.Identity;

/// <summary>
/// Регистрация Core на бэке: <c>ServerId</c>, Token-ключ —
/// <b>секрет, который не логгируется и не покидает машину кроме Core↔back</b>, URL
/// API-корня, момент регистрации и список привязанных Chat-ов (<c>ChatId</c>,
/// человекочитаемый <c>alias</c>, актуальное имя, <c>platform</c>).
/// </summary>
internal sealed record ServerIdentity(
    long ServerId,
    string Token,
    Uri ApiRoot,
    DateTimeOffset RegisteredAt,
    IReadOnlyList<ChatBinding> Chats)
{
    /// <summary>Строковое представление без Token-а — безопасно для логов.</summary>
    public override string ToString() =>
        $"ServerIdentity {{ ServerId = {ServerId}, ApiRoot = {ApiRoot}, RegisteredAt = {RegisteredAt:O}, Chats = {Chats.Count} }}";
}

/// <summary>
/// Кэшированный snapshot одного привязанного Chat-а — человекочитаемый alias,
/// актуальное имя и платформа. <see cref="ChatId"/> — ключ в таблице.
/// </summary>
internal sealed record ChatBinding(long ChatId, string Alias, string Name, string Platform);

/// <summary>
/// Снимок состояния в file-persisted форме: регистрация этого Core
/// (<see cref="Identity"/>, <c>null</c>, если Core не зарегистрирован) и
/// fingerprint уже обменянного бэком одноразового токена регистрации
/// (переживает рестарт, не секрет — только его хэш).
/// </summary>
internal sealed record IdentityState(ServerIdentity? Identity, string? UsedRegistrationTokenSha256)
{
    /// <summary>
    /// This one shared instance has neither identity nor token hash. Load returns it with every
    /// Missing-on-first-run and Corrupt result, so a Corrupt result never carries partial data.
    /// Passing it to Save clears all stored rows but keeps the file.
    /// </summary>
    public static IdentityState Empty { get; } = new(null, null);
}
