namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;

/// <summary>
/// Represents the health snapshot of the GPU.
/// </summary>
public sealed record GpuHealth(
    double GpuUtilPct,
    double EncoderUtilPct,
    double VramUsedMb,
    double VramTotalMb
);
