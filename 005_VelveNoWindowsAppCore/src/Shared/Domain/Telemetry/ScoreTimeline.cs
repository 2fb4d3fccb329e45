namespace VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

/// <summary>One score sample on a match timeline: both sides' values at a point in time.</summary>
/// <param name="UtcTicks">UTC ticks of the sample</param>
/// <param name="Team">Our team's score</param>
/// <param name="Opp">Opponent's score</param>
/// <param name="ClockSec">In-game match clock in whole seconds, when known</param>
/// <param name="ObjectiveClockSec">Objective countdown in whole seconds, when known</param>
public sealed record ScoreSample(
    long UtcTicks,
    int Team,
    int Opp,
    int? ClockSec = null,
    int? ObjectiveClockSec = null);

/// <summary>
/// One event mark on a match timeline, placed by UTC ticks. Round is null when the mark belongs to
/// no round.
/// </summary>
public sealed record TimelineMark(
    long UtcTicks,
    string Kind,
    string Label,
    int? Round);

/// <summary>
/// Score-over-time series for one match: score samples plus event marks.
/// </summary>
public sealed record ScoreTimeline(
    string ScoreKind,
    int? MaxScore,
    long StartUtcTicks,
    long? EndUtcTicks,
    bool JoinedInProgress,
    IReadOnlyList<ScoreSample> Samples,
    IReadOnlyList<TimelineMark> Marks);
