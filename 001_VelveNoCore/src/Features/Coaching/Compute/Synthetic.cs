namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// The synthetic-row definition shared by compute and overlay jobs:
/// a row is synthetic when its provider is the fixture uploader or its analysis
/// carries the fixture PipelineVersion prefix. MatchLite already carries both signals,
/// so every consumer reads ONE definition instead of a provider-only check.
/// </summary>
public static class Synthetic
{
    /// <summary>Fixture uploader provider id (matches seed-fixtures.mjs).</summary>
    public const string FixtureProvider = "velveno-ml-fixture";

    /// <summary>Fixture analysis PipelineVersion prefix.</summary>
    public const string FixturePipelinePrefix = "mock-fixture";

    /// <summary>ML mock-result PipelineVersion prefix: the synchronous ?force=mock endpoint.</summary>
    public const string MockCohortPipelinePrefix = "mock-cohort";

    /// <summary>Fake data — fixture uploader provider OR fixture PipelineVersion prefix.</summary>
    public static bool IsSynthetic(string? pipelineVersion, string? provider) =>
        string.Equals(provider, FixtureProvider, StringComparison.Ordinal)
        || (pipelineVersion is not null
            && pipelineVersion.StartsWith(FixturePipelinePrefix, StringComparison.Ordinal));

    /// <summary>The ML team's synchronous-mock DEMO cohort proper (?force=mock); excluded from goal aggregates (recompute skips on read).</summary>
    public static bool IsMockCohort(string? pipelineVersion) =>
        pipelineVersion is not null
        && pipelineVersion.StartsWith(MockCohortPipelinePrefix, StringComparison.OrdinalIgnoreCase);
}
