namespace VelveNo.Models.Content;

/// <summary>
/// Event emitted when content version changes.
/// </summary>
/// <param name="Key">Content key.</param>
/// <param name="OldVersion">Previous version (null if first load).</param>
/// <param name="NewVersion">New version.</param>
/// <param name="OldSource">Previous source (null if first load).</param>
/// <param name="NewSource">New source.</param>
/// <param name="ChangedAtUtc">Timestamp of the change.</param>
public sealed record ContentVersionChange(
    ContentKey Key,
    string? OldVersion,
    string NewVersion,
    ContentSource? OldSource,
    ContentSource NewSource,
    DateTimeOffset ChangedAtUtc);
