namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// Gates the one-time free analysis funded by sharing.
/// </summary>
public interface IFreeAnalysisShareService
{
    /// <summary>
    /// The plain yes/no check. GetFreeAnalysisShareStatusAsync adds the reason and the balance due.
    /// </summary>
    Task<bool> CanUserUseFreeAnalysisShareAsync(int userId);

    /// <summary>
    /// Richer read model for the ticket + share surfaces: derives the closed <c>reason</c> enum and exposes
    /// <c>balanceDue</c> (how a coach unblocks the free run — reactivate vs top up vs a normal purchase).
    /// </summary>
    Task<FreeAnalysisShareStatus> GetFreeAnalysisShareStatusAsync(int userId);

    /// <summary>
    /// Marks the one-time perk spent. After this, CanUse should read false.
    /// </summary>
    Task MarkFreeAnalysisShareUsedAsync(int userId);
}

/// <summary>
/// Read model for the free share-analysis perk.
///
/// <para><b>Field-shaped with stable wire names.</b> The SPA renders <c>can_use</c>, <c>already_used</c>,
/// <c>unavailable_reason</c> and <c>balance_due</c>; those names are camel-cased on the wire by the API's
/// global JSON naming policy (the web API does not use Newtonsoft), so a rename or a case change here breaks
/// the ticket/share surface silently.</para>
/// </summary>
public class FreeAnalysisShareStatus
{
    /// <summary>
    /// The wire name is can_use on the SPA side, so renaming this property changes the contract.
    /// </summary>
    public bool CanUse { get; init; }
    public bool AlreadyUsed { get; init; }
    /// <summary>
    /// Null when the perk is usable.
    /// </summary>
    public string? UnavailableReason { get; init; }

    /// <summary>Stripe invoice balance (minor units) blocking the perk reactivation — null when none.</summary>
    public int? BalanceDue { get; init; }
}
