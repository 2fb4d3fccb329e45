namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Stripe Price id &lt;-&gt; plan id table.
/// </summary>
public interface IStripePriceRegistry
{
    /// <summary>Stripe Price id for an internal plan id.</summary>
    string GetPriceId(string planId);

    /// <summary>Reverse lookup for price->plan mapping.</summary>
    bool TryGetPlanId(string priceId, out string planId);

    /// <summary>Every configured price id.</summary>
    IReadOnlyCollection<string> KnownPriceIds { get; }
}
