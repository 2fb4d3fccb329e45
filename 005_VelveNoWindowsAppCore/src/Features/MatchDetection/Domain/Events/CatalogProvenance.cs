using VelveNo.Models.Content;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>Source-of-truth metadata that produced a recognized catalog value (map, character, etc.).</summary>
public sealed record CatalogProvenance(
    string Key,
    string? Version,
    string? ContentHash,
    DateTimeOffset? CachedAtUtc,
    ContentSource? Source);
