/*
 * Immutable per-title waitlist row with total signups, seven- and thirty-day counts, and the
 * latest signup time.
 */
namespace VelveNo.Models.DTO.Admin;

public sealed record AdminWaitlistTitleRow(
    string TitleKey,
    int Signups,
    int Last7Days,
    int Last30Days,
    DateTime LastSignupUtc);
