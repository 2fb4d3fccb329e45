using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// Semantic-agnostic catalog recognition result. Used for maps, characters, weapons, classes, regions, etc.
/// </summary>
public sealed record CatalogCandidate(
    string Id,
    string DisplayName,
    double Score,
    CatalogEntityKind Kind);
