/*
 * Holds one benchmark input row: a user id, game and match context, flags and a metric map, plus
 * optional init-only extras that stay null or false unless set in an object initializer.
 */
namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Record equality compares these members by value, but the dictionary members compare by
/// reference, not by contents.
/// </summary>
public sealed record BenchmarkInputRow(
    int UserId,
    string Game,
    string SeasonId,
    string LobbyType,
    string MapName,
    string EffectiveBandId,
    bool IsPlacement,
    bool IsSynthetic,
    int? SrDelta,
    System.Collections.Generic.IReadOnlyDictionary<string, double> Metrics)
{
    public string? ModeGroup { get; init; }

    public string? AssignedTierId { get; init; }

    public bool IsMockCohort { get; init; }

    public System.Collections.Generic.IReadOnlyDictionary<string, System.DateTime>? MetricComputedAtUtc { get; init; }

    public bool IsCorpus { get; init; }

    public bool IsEditedUpload { get; init; }

    public System.Collections.Generic.IReadOnlyDictionary<string, int?>? MetricSampleCounts { get; init; }

    public System.Collections.Generic.IReadOnlyDictionary<string, int?>? Counts { get; init; }

    /// <summary>
    /// Unlike the other flags, this defaults to true, so a row built without setting it reads as
    /// complete.
    /// </summary>
    public bool IsComplete { get; init; } = true;

    public bool IsHardcore { get; init; }

    public string? PrivateMatchClass { get; init; }
}
