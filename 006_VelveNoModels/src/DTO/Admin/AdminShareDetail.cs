/*
 * Immutable data shapes for an admin view of one share: a detail record that bundles the share row
 * with its owner, match, timing range, URLs and rendition status, plus lists of reports, appeals
 * and audit entries.
 */
using System.Collections.Generic;

namespace VelveNo.Models.DTO.Admin;

/// <summary>Admin detail for one share: the share itself plus everything needed to act on it.</summary>
public sealed record AdminShareDetail(
    AdminShareRow Share,
    System.Guid OwnerUserGuid,
    string? OwnerName,
    string? OwnerEmail,
    string Game,
    string? MapName,
    string? Mode,
    System.Guid MatchGuid,
    int? StartMs,
    int? EndMs,
    string PublicUrl,
    string? VideoUrl,
    string? PosterUrl,
    string? RenditionError,
    System.DateTime? RenditionReadyAtUtc,
    IReadOnlyList<AdminReportRow> Reports,
    IReadOnlyList<AdminAppealRow> Appeals,
    IReadOnlyList<AdminAuditRow> Audit);

/// <summary>
/// One report on the share; only Reason and Note are nullable.
/// </summary>
public sealed record AdminReportRow(string? Reason, string? Note, string Status, System.DateTime CreatedAtUtc);
/// <summary>
/// One appeal; ResolvedAtUtc is nullable, unlike CreatedAtUtc.
/// </summary>
public sealed record AdminAppealRow(string? Note, string Status, System.DateTime CreatedAtUtc, System.DateTime? ResolvedAtUtc);
/// <summary>
/// One audit entry; Detail and ShareToken may be null.
/// </summary>
public sealed record AdminAuditRow(string Action, string Actor, string? Detail, string? ShareToken, System.DateTime CreatedAtUtc);
