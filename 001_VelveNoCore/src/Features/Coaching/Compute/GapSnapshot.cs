using System;
using System.Collections.Generic;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One canonical sample point — the division value at invocation
/// time. The lobby type resolved there
/// is the lobby's canonical_lobby_type; the whole point is serialized
/// for client markers that click through to the match.
/// </summary>
public sealed record MetricPoint(
    Guid MatchGuid, DateTime Date, double Value,
    string LobbyType, string? GoalOutcome = null)
{
    /// <summary>
    /// GoalState sits outside the positional parameters, so the constructor never sets it; it must
    /// be given in an object initializer or a with expression. Otherwise it keeps its default
    /// despite the non-nullable type. As a record member it still counts in equality and is copied
    /// by with.
    /// </summary>
    public string GoalState { get; init; }
}

/// <summary>
/// One analyzed gap metric. YourValue (peak_0), TargetValue (peak_11)
/// and the baseline trend (oldest analyzed match → current value) are
/// all retained. Rungs and their direction flags stay instrumentation-visible.
/// </summary>
public sealed record GapItem(
    string MetricId,
    string SkillArea,
    string LobbyScope,
    int WindowMatches,
    int SampleMatches,
    double? YourValue,
    double? TargetValue,
    string TargetProvenance,
    IReadOnlyList<LadderRung> Rungs,
    bool Provisional,
    double? ProBaseline,
    IReadOnlyList<MetricPoint> Points,
    string? EmptyReason,
    int? EmptyHave,
    int? EmptyNeed,
    double? Distance = null)
{
    /// <summary>"unadjusted" or "adjusted_to_pro" (provisional only).
    /// Null for non-metric starting targets.</summary>
    public string? BaselineSource { get; init; }
    /// <summary>Per-mode gap: the registry product mode
    /// this metric was resolved in, the in-modes eligibility flag, the
    /// coach-mirror reference (lifetime P50 or per-mode P90 per policy)
    /// and the pooled n behind it. Null on the empty (unmeasurable)
    /// items.</summary>
    public string? ModeId { get; init; }
    /// <summary>
    /// A plain bool defaults to false, so any item built without setting this flag, including the
    /// empty items, reads as not eligible. Callers merging GoalEligible modes into the roster
    /// should set it explicitly rather than rely on the default.
    /// </summary>
    public bool GoalEligible { get; init; }
    /// <summary>
    /// The value stays null unless an initializer supplies it, so consumers must handle a missing
    /// reference. Because it is init-only, a changed reference needs a with copy of the item. The
    /// copy also takes part in record equality, so two items that differ only here compare unequal.
    /// </summary>
    public double? CoachReference { get; init; }
    /// <summary>
    /// PooledN is the sample count behind CoachReference, so the two are set together. Leaving it
    /// unset keeps it null rather than zero, which keeps "no pool" apart from an empty pool.
    /// </summary>
    public int? PooledN { get; init; }
    /// <summary>Onboarding starting target, attached by
    /// the snapshot builder (policy-computed, not AI). Null until the
    /// builder runs or when no valid point is computable.</summary>
    public StartingTarget? Starting { get; init; }
}

/// <summary>
/// The gap snapshot contract, the single shared data pool for both
/// overview cards and goal suggestions. Built on
/// the same reader boundary as /coaching/snapshot (parity resolver +
/// MatchSnapshotReader on the seam) and the canonical extraction:
/// MatchStatsProvider.GetFlatStat, GetMetricValue and
/// GetEventDerivedMetricValue.
///
/// Attribution — rounds and the trend comparison are
/// single-user scoped. NOT single-user scoped: the eligibility query
/// reads whole matches by match_guid; players never see each other's
/// snapshots (the payloads here are the same data the player's own
/// history endpoints return); Sentry holds only aggregate
/// "<metricId>:outcome" tags with no data_owner_guid and no
/// user-controlled metric:lobby composite.
///
/// No reload: the measurable list is anchored on the lobby's
/// latest 150 analyzed matches (resolution + 150 most recent + Decimate,
/// the same read/anchor the ladder provider uses), and the healthy
/// goal-state search goes backward through that same in-memory window
/// (100 before peak_11 plus 50 before runner_up_peak after the match
/// cap) — no second database read.
///
/// It provides the per-mode gap (measurable on its resolved mode
/// lobby — n ≥ 5 in the mode — with mode-level ladder, healthy-state
/// search and top-3 lists), the pooled coach mirror (lifetime P50
/// downward / per-mode P90 upward), the aggressive direction list, and
/// the corrected direction arrows. The lifetime engine below is
/// preserved for dormant modes: a mode is GoalEligible on the snapshot
/// roster but does not generate a gap item here — callers build the
/// effective roster by merging GoalEligible modes in.
/// </summary>
public sealed record GapSnapshot(
    string LobbyScope,
    int WindowMatches,
    int AnalyzedMatchCount,
    int MinAnalyzed,
    bool HasRankedData,
    IReadOnlyList<GapItem> Items)
{
    /// <summary>The rank state of the selected character; defaults to
    /// "unranked". The gap UI uses this for display.</summary>
    public string RankState { get; init; } = "unranked";
    /// <summary>The attempt's MatchSnapshot — carries the rotation
    /// context, the coach-mirror sample and per-metric non_projected
    /// keys that the character profile rank-state engine
    /// reads.</summary>
    public MatchSnapshot? Snapshot { get; init; }
}
