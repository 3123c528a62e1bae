namespace FenteNia.Core.Backend.Identity;

/// <summary>
/// Missing and Corrupt are kept apart so callers can tell absent from unreadable.
/// </summary>
internal enum IdentityLoadStatus
{
    Missing,
    Loaded,
    Corrupt
}
