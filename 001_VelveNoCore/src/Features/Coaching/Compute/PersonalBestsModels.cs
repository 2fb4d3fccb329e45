
namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// A single personal-best entry: the value of a metric in the one match where the player did best (per the metric's
/// direction). <see cref="MatchGuid"/> links to the per-match review.
/// </summary>
public sealed record PersonalBest(string MetricId, double Value, Guid MatchGuid, DateTime Date, string LobbyType);

/// <summary>Per-lobby personal-bests result.</summary>
public sealed record PersonalBestsResult(string LobbyScope, IReadOnlyList<PersonalBest> Items);
