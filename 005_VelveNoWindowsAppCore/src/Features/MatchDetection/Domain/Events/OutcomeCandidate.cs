/*
 * Defines a scored candidate for a recognized match outcome.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// Pairs an outcome identifier with its label and score.
/// </summary>
public sealed record OutcomeCandidate(
    MatchOutcomeId Id,
    string DisplayName,
    double Score);
