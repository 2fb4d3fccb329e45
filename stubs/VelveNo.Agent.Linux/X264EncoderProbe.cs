// Stands in for the hardware-encoder detection (EncoderProbe, which test-encodes h264_nvenc/amf/qsv with ffmpeg to find
// the GPU's encoder): on this machine the GPU encoder is the ffmpeg libx264 stand-in (X264EncoderFactory), so the probe
// test-encodes libx264 through the project's own probe and reports that family as the machine's H.264 encoder; the
// AV1 and HDR probes stay the project's own (no GPU family encodes them here).
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.Agent.Linux;

public sealed class X264EncoderProbe(ILogger<EncoderProbe> logger, IOptions<MediaToolsOptions> mediaTools)
    : EncoderProbe(logger, mediaTools)
{
    public const string Family = "x264";

    public override async Task<EncoderDetectionResult> DetectBestEncoderAsync(CancellationToken ct)
        => await ProbeEncoderArgsAsync("-c:v libx264 -pix_fmt yuv420p", ct).ConfigureAwait(false)
            ? new EncoderDetectionResult(true, Family)
            : new EncoderDetectionResult(false, null);
}
