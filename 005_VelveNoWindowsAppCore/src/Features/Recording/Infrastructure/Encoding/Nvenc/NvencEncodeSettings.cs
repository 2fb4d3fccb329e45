using System;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
/// The exact NVENC session configuration the encoder will use, decided AFTER preflight has
/// negotiated against the GPU's own caps. Everything sizing-related is derived here in ONE
/// place so the encoder's buffer rings can never drift away from what the session was
/// configured for.
/// </summary>
internal sealed record NvencEncodeSettings(
    // "h264" or "av1".
    string CodecFamily,
    Guid CodecGuid,
    Guid ProfileGuid,
    Guid PresetGuid,
    NvEncTuningInfo Tuning,
    int Width,
    int Height,
    int Fps,
    int GopLength,
    int BFrames,
    NvEncBframeRefMode BFrameRefMode,
    int LookaheadDepth,
    bool SpatialAq,
    bool TemporalAq,
    int TargetQuality,
    int MaxBitrateKbps,
    int VbvBufferKbits,
    EncoderFeatureTier Tier)
{
    /// <summary>True when the codec family is AV1.</summary>
    public bool IsAv1 => CodecFamily.Equals("av1", StringComparison.OrdinalIgnoreCase);

    /// <summary>Input frames the encoder can keep referenced at once: the lookahead window,
    /// the B-frames, and the ring and render slack.</summary>
    public int InputRingSize => LookaheadDepth + BFrames + RingSlack + RenderSlack;

    /// <summary>
    /// At 60 fps or below this is 12; at 120 fps it is 24, at 240 fps 48.
    /// </summary>
    public int RingSlack => NvencSessionConfig.SlackFor(NvencSessionConfig.RingSlackAt60Fps, Fps);
    /// <summary>
    /// At 60 fps or below this is 4; at 144 fps it is ceil(4 * 144 / 60) = 10.
    /// </summary>
    public int RenderSlack => NvencSessionConfig.SlackFor(NvencSessionConfig.RenderSlackAt60Fps, Fps);

    /// <summary>Two more bitstream buffers than input frames in the ring.</summary>
    public int BitstreamBufferCount => InputRingSize + 2;
    /// <summary>
    /// Frames the encoder may hold before output is due: the ring minus render slack and the two
    /// extra bitstream buffers. At 60 fps with 2 B-frames and no lookahead, ring 18, so delay 18 -
    /// 4 - 2 = 12.
    /// </summary>
    public int OutputDelay => InputRingSize - RenderSlack - 2;

    /// <summary>Room for one frame at 1.5 bytes per pixel, kept between 2 MiB and 64 MiB.</summary>
    public int BitstreamBufferBytes => Math.Max(2 * 1024 * 1024,
        (int)Math.Min(64L * 1024 * 1024, (long)Width * Height * 3 / 2));
}
