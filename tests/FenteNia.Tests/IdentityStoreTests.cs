/*
 * Round-trips IdentityStore through its SQLite file in a temp folder. The first test checks that a
 * first load reports Missing and that a save followed by a load keeps every field, with chats
 * sorted by chat id. The second test damages the saved file with raw SQL and expects a Corrupt
 * status.
 */
using FenteNia.Core.Backend.Identity;
using Microsoft.Data.Sqlite;

namespace FenteNia.Tests;

public sealed class IdentityStoreTests
{
    [Fact]
    public void Save_and_load_back_with_chats_after_a_first_run_that_is_missing()
    {
        using var dir = new TempDir();
        var store = new IdentityStore(dir.Path);
        // Delete returns false when no file has been written yet.
        Assert.False(store.Delete());
        // The chats are given as 20 then 10, and the load is expected to return them in the order
        // 10, 20.
        var identity = new ServerIdentity(7, "srv-token", new Uri("https://host/api/v1/"), DateTimeOffset.Parse("2026-12-01T10:00:00+03:00"),
            [new ChatBinding(20, "b", "Chat B", "discord"), new ChatBinding(10, "a", "Chat A", "telegram")]);

        var first = store.Load();
        store.Save(new IdentityState(identity, "hash"));
        var loaded = store.Load();

        Assert.Equal(IdentityLoadStatus.Missing, first.Status);
        Assert.Equal(IdentityLoadStatus.Loaded, loaded.Status);
        Assert.Equal("hash", loaded.State.UsedRegistrationTokenSha256);
        var back = loaded.State.Identity!;
        Assert.Equal((7L, "srv-token", identity.ApiRoot, identity.RegisteredAt), (back.ServerId, back.Token, back.ApiRoot, back.RegisteredAt));
        Assert.Equal([10L, 20L], back.Chats.Select(chat => chat.ChatId));
        Assert.Equal(new ChatBinding(10, "a", "Chat A", "telegram"), back.Chats[0]);
    }

    [Theory]
    [InlineData("UPDATE server_identity SET server_id = 0;", "server_identity")]
    [InlineData("PRAGMA user_version = 7;", "unsupported schema version 7")]
    public void A_bad_row_or_an_unknown_schema_version_is_corrupt(string damage, string error)
    {
        using var dir = new TempDir();
        var store = new IdentityStore(dir.Path);
        // The state is saved with an empty chat list and a null token hash, then damaged through a
        // separate connection.
        store.Save(new IdentityState(new ServerIdentity(7, "t", new Uri("https://host/api/v1/"), DateTimeOffset.UtcNow, []), null));
        // Pooling=False makes disposing the connection release the file, so the store's next open
        // does not share a pooled connection.
        using (var connection = new SqliteConnection($"Data Source={store.FilePath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = damage;
            command.ExecuteNonQuery();
        }

        var load = store.Load();

        Assert.Equal(IdentityLoadStatus.Corrupt, load.Status);
        Assert.Contains(error, load.Error);
        // A corrupt load returns the shared Empty instance, and its error names the bad table or
        // the schema version.
        Assert.Same(IdentityState.Empty, load.State);
    }
}
