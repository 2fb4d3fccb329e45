namespace VelveNo.Models.Content;

/// <summary>
/// Provenance metadata for a piece of loaded content.
/// </summary>
/// <param name="Key">Content key.</param>
/// <param name="Version">Content version.</param>
/// <param name="ContentHash">Hash for integrity verification.</param>
/// <param name="Source">Which source served this content.</param>
public sealed record ContentProvenance(
    ContentKey Key,
    string Version,
    string ContentHash,
    ContentSource Source);
