namespace VelveNo.Core.Configuration;

/// <summary>
/// The single source of truth for what makes a subscription complimentary.
///
/// A complimentary plan is one that costs nothing: the Stripe subscription
/// carries <see cref="MetadataKey"/> = "true" and is priced with the
/// <see cref="CouponId"/> coupon.
/// </summary>
public static class ComplimentaryPlans
{
    /// <summary>Stripe subscription metadata key. Value is the string "true".</summary>
    public const string MetadataKey = "velveno_complimentary";

    /// <summary>Who granted it, for the audit trail.</summary>
    public const string GrantedByMetadataKey = "velveno_granted_by";

    /// <summary>
    /// The pinned 100%-off recurring coupon.
    /// </summary>
    public const string CouponId = "velveno-complimentary-100";

    /// <summary>
    /// Only the value "true" counts, in any case; "1", "yes" or a missing key mean the plan is not
    /// complimentary.
    /// </summary>
    public static bool IsMarked(IReadOnlyDictionary<string, string>? metadata)
        => metadata is not null
           && metadata.TryGetValue(MetadataKey, out var value)
           && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}
