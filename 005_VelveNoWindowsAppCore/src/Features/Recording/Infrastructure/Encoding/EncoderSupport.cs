namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;

/// <summary>The feature set the detected hardware encoder verified at the startup probe.</summary>
public enum EncoderFeatureTier
{
    /// <summary>Not probed yet: base arguments are used.</summary>
    Unknown,

    /// <summary>Plain 8-bit encoding only.</summary>
    Base,

    /// <summary>10-bit HDR encoding and, where the GPU has it, AV1.</summary>
    HdrAndAv1,
}

/// <summary>Whether the GPU encodes AV1 in hardware, and with which ffmpeg encoder.</summary>
public sealed class Av1EncoderSupport
{
    public bool IsSupported { get; init; }

    /// <summary>The ffmpeg encoder that encoded AV1, e.g. <c>av1_nvenc</c>; null when unsupported.</summary>
    public string? EncoderName { get; init; }

    /// <summary>The GPU vendor behind it (nvidia, amd, intel); null when unsupported.</summary>
    public string? Vendor { get; init; }
}

/// <summary>
/// The encoder tool could not be started at all (not "it ran and found no encoder"): the OS
/// refused or could not find the executable.
/// </summary>
public sealed class EncoderToolStartFailure
{
    /// <summary>The Win32 error of the failed start, e.g. 2 (not found) or 5 (access denied).</summary>
    public int NativeErrorCode { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>True when something refused the launch (access denied, blocked by policy), false when the file is missing or damaged.</summary>
    public bool Blocked { get; init; }
}

/// <summary>The ffmpeg hardware-encoder probe's verdict.</summary>
/// <param name="EncoderName">The encoder family that passed a test encode: nvenc, amf or qsv.</param>
public sealed record EncoderDetectionResult(bool IsAvailable, string? EncoderName, EncoderToolStartFailure? ToolStartFailure = null);

/// <summary>
/// The encoder argument tables shared by the ffmpeg encoder and the native NVENC session: rate and
/// quality per quality preset, the GOP, and the probe argument sets.
/// </summary>
public static class EncoderArgSets
{
    /// <summary>The hardware families in probe order, with their vendor.</summary>
    public static readonly IReadOnlyList<(string Kind, string Vendor)> HardwareKinds =
        [("nvenc", "nvidia"), ("amf", "amd"), ("qsv", "intel")];

    /// <summary>The ffmpeg encoder of a family for a codec: h264_nvenc, hevc_amf, av1_qsv...</summary>
    public static string EncoderFor(string kind, string codec) => $"{codec}_{kind}";

    /// <summary>Bits per pixel per frame of each quality preset, for H.264; AV1 needs less.</summary>
    private static double BitsPerPixel(string? qualityPreset) => qualityPreset?.Trim().ToLowerInvariant() switch
    {
        "low" => 0.12,
        "high" => 0.30,
        "ultra" => 0.45,
        _ => 0.20,
    };

    /// <summary>The maximum rate for a frame size, rate and preset, in kbps.</summary>
    public static int MaxRateKbpsFor(int width, int height, int fps, string? qualityPreset, string codec)
    {
        var bpp = BitsPerPixel(qualityPreset) * (IsAv1(codec) ? 0.6 : 1.0);
        var kbps = (long)width * height * Math.Max(1, fps) * bpp / 1000.0;
        return (int)Math.Clamp(kbps, 2_000, 150_000);
    }

    /// <summary>The constant-quality value (NVENC cq / ffmpeg -cq) of a preset; lower is better.</summary>
    public static int ConstantQualityFor(string? qualityPreset, string codec)
    {
        var h264 = qualityPreset?.Trim().ToLowerInvariant() switch
        {
            "low" => 28,
            "high" => 20,
            "ultra" => 17,
            _ => 23,
        };
        // AV1's scale runs higher for the same picture.
        return IsAv1(codec) ? h264 + 8 : h264;
    }

    /// <summary>Caps a rate by the plan's bitrate ceiling in Mbps; no ceiling leaves it.</summary>
    public static int CapMaxRateKbps(int maxRateKbps, int? capMbps)
        => capMbps is > 0 ? Math.Min(maxRateKbps, capMbps.Value * 1000) : maxRateKbps;

    /// <summary>A keyframe every two seconds.</summary>
    public static int GopFor(int fps) => Math.Max(1, fps) * 2;

    /// <summary>
    /// The ffmpeg output arguments of the advanced probe: a 10-bit HEVC encode (the HDR path), or a
    /// 10-bit AV1 encode.
    /// </summary>
    public static string AdvancedProbeArgs(string kind, bool av1)
        => av1
            ? $"-c:v {EncoderFor(kind, "av1")} -pix_fmt p010le"
            : $"-c:v {EncoderFor(kind, "hevc")} -pix_fmt p010le -profile:v main10";

    /// <summary>The output arguments of the plain availability probe for one family.</summary>
    public static string BaseProbeArgs(string kind) => $"-c:v {EncoderFor(kind, "h264")} -pix_fmt yuv420p";

    private static bool IsAv1(string codec) => codec.Equals("av1", StringComparison.OrdinalIgnoreCase);
}
