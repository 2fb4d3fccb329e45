namespace VelveNo.Models.DTO.Admin;

/// <summary>
/// The overflow analysis VM's status as its controller reports it; <see cref="AdminOverflowServer.FromPrimary"/>
/// turns it into a server row.
/// </summary>
public sealed record AdminOverflowStatus(
    string? VmName,
    string VmStatus,
    string? VmModel,
    bool VmHold,
    int? HeartbeatAgeSeconds,
    int? JobsInFlight,
    string? WorkerState,
    string? Desired,
    string? Reason,
    int StartFailures,
    int Preemptions);
