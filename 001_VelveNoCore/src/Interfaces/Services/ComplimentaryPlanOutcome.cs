namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Outcome of granting, revoking, or extending a complimentary plan.
/// </summary>
/// <param name="Status">One of <see cref="ComplimentaryPlanStatus"/>.</param>
/// <param name="Message">
/// A human-readable explanation of the outcome.
/// </param>
public sealed record ComplimentaryPlanOutcome(
    ComplimentaryPlanStatus Status,
    string Message);
