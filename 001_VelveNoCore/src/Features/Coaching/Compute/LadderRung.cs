namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One rung of the GAPS cohort ladder: the ceiling band of a lower cohort,
/// or the player's own cohort/anchor value.
/// </summary>
/// <param name="Kind">"ceiling" | "mine" | "anchor".</param>
/// <param name="Label">Display label of the rung.</param>
/// <param name="BandId">BandId of the cohort; null on anchor rungs.</param>
/// <param name="Value">The rung's value.</param>
/// <param name="N">Sample count, when known.</param>
/// <param name="Provisional">True until the per-band sample floor is met.</param>
public sealed record LadderRung(
    string Kind,
    string Label,
    string? BandId,
    double Value,
    int? N,
    bool Provisional);
