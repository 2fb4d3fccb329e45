namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

public enum MatchOutcomeId
{
    /// <summary>
    /// Zero is the enum default, so an unset outcome reads as None.
    /// </summary>
    None = 0,
    Victory = 1,
    Defeat = 2,
    Draw = 3
}

public sealed record OutcomeCandidate(
    MatchOutcomeId Id,
    string DisplayName,
    double Score);
