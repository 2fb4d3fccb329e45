/*
 * Immutable positional records that carry one user's admin detail view, with share, match and
 * audit rows beside the user summary.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.Models.DTO.Admin
{
    /// <summary>
    /// IsComplimentary must come last because it has a default, so callers can omit it and get
    /// false.
    /// </summary>
    public sealed record AdminUserDetail(
        AdminUserSummary User,
        bool IsPublicProfile,
        string SubscriptionStatus,
        DateTime? SubscriptionEndsUtc,
        DateTime? SharingSuspendedAtUtc,
        IReadOnlyList<AdminShareRow> Shares,
        IReadOnlyList<AdminMatchRow> RecentMatches,
        IReadOnlyList<AdminAuditRow> Audit,
        bool IsComplimentary = false);

    /// <summary>
    /// Record equality compares every field, so rows with equal values are equal.
    /// </summary>
    public sealed record AdminShareRow(
        string ShareToken,
        string Kind,
        bool IsActive,
        string ModerationState,
        string RenditionStatus,
        int ViewCount,
        DateTime CreatedAtUtc,
        string Title);

    /// <summary>
    /// StartTime is a non-nullable DateTime, so it always holds a value.
    /// </summary>
    public sealed record AdminMatchRow(
        Guid MatchGuid,
        string Game,
        string MapName,
        string Mode,
        string Result,
        DateTime StartTime,
        string AnalysisStatus);
}
