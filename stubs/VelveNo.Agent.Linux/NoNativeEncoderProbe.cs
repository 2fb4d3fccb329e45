// Stands in for the native NVENC smoke probe (NvencSmokeProbe, which loads nvEncodeAPI64 and opens a session on
// the D3D11 device): there is no NVENC driver here, so it answers "no driver" and recordings use the ffmpeg
// encoder stand-in (X264EncoderFactory).
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

namespace VelveNo.Agent.Linux;

public sealed class NoNativeEncoderProbe : INativeEncoderProbe
{
    public Task<NativeEncoderStatus> ProbeAsync(bool probeAv1, CancellationToken ct)
        => Task.FromResult(NativeEncoderStatus.NoDriver("no NVENC driver on this machine (Linux stand-in)"));
}
