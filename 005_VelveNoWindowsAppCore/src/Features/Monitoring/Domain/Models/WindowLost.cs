namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

/// <summary>
/// Published when a tracked process has no usable window (all windows gone or
/// invisible for > grace, or all below size threshold).
/// </summary>
public sealed record WindowLost(
    int ProcessId,
    nint LastHwnd,
    WindowLossReason Reason,
    DateTimeOffset LostAt);
