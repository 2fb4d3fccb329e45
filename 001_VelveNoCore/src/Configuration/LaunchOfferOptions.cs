namespace VelveNo.Core.Configuration;

/// <summary>
/// The pre-launch offer: a paid plan, given free, to the first N accounts.
/// Off by default and capped, so it cannot quietly become permanent or unbounded.
/// </summary>
public sealed class LaunchOfferOptions
{
    public const string ConfigurationSection = "LaunchOffer";

    /// <summary>Metadata key marking the offer on an account.</summary>
    public const string MetadataKey = "velveno_offer";
    /// <summary>
    /// The offer identifier, presumably written under MetadataKey.
    /// </summary>
    public const string OfferName = "launch-2026-11";

    /// <summary>Written to the audit log when an account is granted the offer.</summary>
    public const string GrantedAction = "LaunchOfferGranted";

    /// <summary>
    /// Master switch. Granting is a no-op while this is false, so shipping the code
    /// does nothing until the offer is explicitly configured on.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Which paid plan is granted.</summary>
    public string PlanId { get; set; } = "Pro";

    /// <summary>
    /// Length of the granted period, in days.
    /// </summary>
    public int Days { get; set; } = 7;

    /// <summary>Hard ceiling on how many accounts may take the offer.</summary>
    public int Cap { get; set; } = 500;
}
