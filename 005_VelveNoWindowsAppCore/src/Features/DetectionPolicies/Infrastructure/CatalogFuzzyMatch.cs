namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Result of a fuzzy catalog match.
/// </summary>
/// <param name="EntityId">The matched entity identifier.</param>
/// <param name="MatchedAlias">The alias that matched.</param>
/// <param name="OriginalAlias">The original alias text from the input.</param>
/// <param name="Score">Match score.</param>
/// <param name="SecondBestScore">Score of the second-best match.</param>
/// <param name="DisplayName">Human-readable name of the matched entity.</param>
/// <param name="Variant">Variant type if applicable.</param>
public record CatalogFuzzyMatch(
    string EntityId,
    string MatchedAlias,
    string OriginalAlias,
    int Score,
    int SecondBestScore,
    string? DisplayName = null,
    string? Variant = null);
