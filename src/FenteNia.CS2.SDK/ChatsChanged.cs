/*
 * Core event carrying a read-only list of chat identities.
 */
using System.Collections.Generic;

namespace FenteNia.CS2.SDK;

public sealed record ChatsChanged : FenteNiaEvent
{
    public required IReadOnlyList<ChatRef> Chats { get; init; }
}
