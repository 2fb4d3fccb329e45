/*
 * Declares the contract for moderating public share links and the records it returns. Viewers
 * report a share token with a reason and an anonymized ShareReporter. Moderators then act on that
 * token, and each action records an actor and optional detail and returns a ModerationResult.
 * Owners appeal by their own user id plus a clip id or match Guid, and moderators settle appeals
 * by share token.
 */
namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Moderation of public share links: reports, quarantine/restore/revoke, sharing suspension of an
/// account, and owner appeals against a takedown.
/// </summary>
public interface IShareModerationService
{
    /// <summary>The report reasons a viewer may choose from.</summary>
    public static readonly IReadOnlyList<string> Reasons =
    [
        "not_gameplay",
        "harassment",
        "sexual",
        "violence",
        "spam",
        "copyright",
        "other",
    ];

    /// <summary>
    /// Reasons lists the values offered to viewers for reason; note is optional free text.
    /// </summary>
    Task<ShareReportOutcome> ReportAsync(string shareToken, string reason, string? note, ShareReporter reporter, CancellationToken ct = default);

    Task<ModerationResult> QuarantineAsync(string shareToken, string actor, string? detail, CancellationToken ct = default);

    Task<ModerationResult> RestoreAsync(string shareToken, string actor, string? detail, CancellationToken ct = default);

    Task<ModerationResult> RevokeAsync(string shareToken, string actor, string? detail, CancellationToken ct = default);

    /// <summary>
    /// Keyed by the account Guid rather than a share token, so it applies to the account's sharing
    /// as a whole, not to one link.
    /// </summary>
    Task<ModerationResult> SuspendSharingAsync(Guid userGuid, string actor, string? detail, CancellationToken ct = default);

    Task<ModerationResult> UnsuspendSharingAsync(Guid userGuid, string actor, string? detail, CancellationToken ct = default);

    Task<IReadOnlyList<ShareReportSummary>> ListReportsAsync(string? status, int take, CancellationToken ct = default);

    /// <summary>
    /// The owner is named by int id and the share by clip id, while granting or upholding an appeal
    /// uses the share token.
    /// </summary>
    Task<ShareAppealOutcome> AppealClipShareAsync(int userId, int clipId, string? note, CancellationToken ct = default);

    Task<ShareAppealOutcome> AppealMatchShareAsync(int userId, Guid matchGuid, string? note, CancellationToken ct = default);

    Task<ModerationResult> GrantAppealAsync(string shareToken, string actor, string? detail, CancellationToken ct = default);

    Task<ModerationResult> UpholdAppealAsync(string shareToken, string actor, string? detail, CancellationToken ct = default);

    Task<IReadOnlyList<ShareAppealSummary>> ListAppealsAsync(string? status, int take, CancellationToken ct = default);

    /// <summary>
    /// Takes the numeric match share id, not its token.
    /// </summary>
    Task CheckFingerprintAsync(int matchShareId, CancellationToken ct = default);
}

/// <summary>One owner appeal as listed for moderators.</summary>
public sealed record ShareAppealSummary(
    string ShareToken,
    string Kind,
    string ModerationStatus,
    Guid OwnerUserGuid,
    string? Note,
    string Status,
    DateTime CreatedAtUtc);

/// <summary>Anonymized identity of whoever filed a report.</summary>
public sealed record ShareReporter(
    string? ReporterHash,
    string? NetworkHash);
