using Microsoft.Data.Sqlite;

namespace FenteNia.Core.Backend.Identity;

/// <summary>Outcome of reading <c>fentenia.db</c>.</summary>
internal sealed record IdentityLoadResult(IdentityLoadStatus Status, IdentityState State, string? Error = null);

/// <summary>
/// Prepare goes offline only on Corrupt. Missing continues as an unregistered server with empty
/// state.
/// </summary>
internal enum IdentityLoadStatus
{
    /// <summary>The database has not been created yet.</summary>
    Missing,

    /// <summary>A state read from the database.</summary>
    Loaded,

    /// <summary>
    /// File exists but cannot be parsed. It is not treated as "not registered", so a new
    /// registration does not overwrite it.
    /// </summary>
    Corrupt
}
