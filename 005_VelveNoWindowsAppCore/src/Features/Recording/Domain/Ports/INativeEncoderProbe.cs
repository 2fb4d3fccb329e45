using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Bounded native-SDK availability probe for the passive hardware-encoder cache. <c>CancellationToken</c>
/// only carries a caller's disconnect here;
/// <see cref="IHardwareEncoderGate.WaitForProbesAsync"/> is the abandon point when a real probe stalls.
/// </summary>
public interface INativeEncoderProbe
{
    /// <summary>
    /// Coherent per-generation AV1/HEVC NVENC probe returning the frozen discretion & per-generation
    /// verdicts. Total: a platform exception degrades to Unavailable/Unverified, never throws.
    /// </summary>
    Task<NativeEncoderStatus> ProbeAsync(bool probeAv1, CancellationToken ct);
}
