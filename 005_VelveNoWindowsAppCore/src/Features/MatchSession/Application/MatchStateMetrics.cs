namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>Immutable snapshot of match state metrics.</summary>
public sealed record MatchStateMetrics(
    int TotalMatchesStarted,
    int TotalMatchesEnded,
    int TotalMatchesAbandoned,
    int FalsePositives,
    MatchStateManager.MatchLifecycleState? CurrentState);
