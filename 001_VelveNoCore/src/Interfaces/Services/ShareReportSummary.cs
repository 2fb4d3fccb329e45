
namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// One row per GameShare that anyone has reported as suspicious.
/// Carries already-decrypted demo/rank share titles and the attacker-supplied
/// reasons and notes — this is admin-only data, never returned to the owner.
/// </summary>
public sealed record ShareReportSummary(
    string ShareToken,
    string Kind,
    string ModerationState,
    Guid OwnerUserGuid,
    int ReportCount,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Notes,
    DateTime FirstReportedAtUtc,
    DateTime LastReportedAtUtc);
