namespace VelveNo.Core.Domain.Constants;

/// <summary>
/// Rule identifiers stamped on an analysis record at request time. They record <i>why</i>
/// a request was eligible, so a verdict can later be audited without re-deriving eligibility
/// from subscription state — which may have changed since.
/// </summary>
public static class AnalysisEligibilityRules
{
    /// <summary>The requesting user held an active paid plan when the match was recorded.</summary>
    public const string RequiresActivePlanAtRecord = "requires_active_plan_at_record";

    /// <summary>The user is paid now and the match was recorded within the upgrade window.</summary>
    public const string UpgradeWindow = "upgrade_window";

    /// <summary>Lifetime free-share slot used.</summary>
    public const string FreeUserOneTimeShare = "free_user_one_time_share";

    /// <summary>The request is a corpus-baseline request.</summary>
    public const string CorpusBaseline = "corpus_baseline";

    /// <summary>
    /// How old a match may be for a currently paid user to request its analysis when the match
    /// was not recorded under a paid plan.
    /// </summary>
    public const int UpgradeWindowDays = 30;

    /// <summary>
    /// Resolves the rule for an eligible request. Throws if the request is not eligible —
    /// the caller must only invoke this after confirming eligibility returned <c>true</c>.
    /// </summary>
    public static string Resolve(bool eligibleAtRecord, bool currentlyPaid, TimeSpan matchAge, bool isFreeShareEligible)
    {
        // Checks run in precedence order, so a request that satisfies several rules is stamped
        // with the first one here, not the free-share slot.
        if (eligibleAtRecord)
        {
            // A match recorded while active stays eligible forever, even after a downgrade.
            return RequiresActivePlanAtRecord;
        }

        // The boundary is inclusive: a match exactly 30.0 days old still qualifies, while 30.5
        // days does not, since TotalDays keeps the fractional part.
        if (currentlyPaid && matchAge.TotalDays <= UpgradeWindowDays)
        {
            return UpgradeWindow;
        }

        if (isFreeShareEligible)
        {
            return FreeUserOneTimeShare;
        }

        // Reaching here means the caller skipped the eligibility check; failing loudly avoids
        // stamping a record with no rule.
        throw new InvalidOperationException(
            "No eligibility rule applies. Resolve must only be called after confirming the request is eligible.");
    }
}
