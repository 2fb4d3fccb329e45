/*
 * Declares immutable records for admin views: one row per overflow server, with a factory that
 * builds the primary server's row from an overflow status, and one row per support report.
 */
namespace VelveNo.Models.DTO.Admin;

public sealed record AdminOverflowServer(
    string Name,
    string Cloud,
    string Role,
    string? Group,
    string Status,
    string? Model,
    bool Hold,
    int? HeartbeatAgeSeconds,
    int? JobsInFlight,
    string? WorkerState,
    string? Desired,
    string? Reason,
    int StartFailures,
    int Preemptions,
    string? Unavailable,
    string? Error)
{
    /// <summary>
    /// Falls back to "overflow VM" when the status has no VM name, fixes Cloud to "gcp" and Role to
    /// "primary", leaves Group and Unavailable null, and passes the optional error through
    /// unchanged.
    /// </summary>
    public static AdminOverflowServer FromPrimary(AdminOverflowStatus s, string? error = null) =>
        new(
            s.VmName ?? "overflow VM",
            "gcp",
            "primary",
            null,
            s.VmStatus,
            s.VmModel,
            s.VmHold,
            s.HeartbeatAgeSeconds,
            s.JobsInFlight,
            s.WorkerState,
            s.Desired,
            s.Reason,
            s.StartFailures,
            s.Preemptions,
            null,
            error);
}

public sealed record AdminSupportReportRow(
    string Reference,
    DateTime CreatedAtUtc,
    string Type,
    Guid UserGuid,
    string? UserName,
    string? AppVersion,
    int? LogsBytes,
    string? FirstLine,
    DateTime? HandledAtUtc);
