using System.Globalization;
using System.Text.RegularExpressions;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>
/// Pure ffmpeg argument builders and stderr parsing for clip export. Every clip route passes
/// <c>-n</c>, so an existing output is never overwritten and the editable source is immutable.
/// </summary>
public static partial class ClipCommands
{
    public const string H264 = "h264";
    public const int TargetBitrateKbps = 12000;
    public const int MaxBitrateKbps = 16000;

    public const int MaxHeight = 1080;
    public const int PosterQuality = 3;

    /// <summary>The frame rate the keyframe interval is derived from when the source fps is
    /// unknown — a 60 fps display's natural output rate.</summary>
    private const double DefaultFps = 60;

    /// <summary>
    /// Matching is case-insensitive, and a null or unknown kind gives null rather than a software
    /// fallback.
    /// </summary>
    public static string? H264EncoderFor(string? gateEncoderKind) =>
        gateEncoderKind?.ToLowerInvariant() switch
        {
            "nvenc" => "h264_nvenc",
            "amf" => "h264_amf",
            "qsv" => "h264_qsv",
            _ => null,
        };

    /// <summary>
    /// An unknown or null codec gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> DecodersFor(string? videoCodec) =>
        videoCodec?.ToLowerInvariant() switch
        {
            "av1" => ["libdav1d"],
            H264 => [H264],
            "hevc" => ["hevc"],
            _ => [],
        };

    public static ClipSource ParseSource(string ffmpegReport)
    {
        var stream = VideoStreamLine().Match(ffmpegReport);
        if (!stream.Success)
        {
            // With no video stream line in the report, every field is null, and renders fall back
            // to the default rate.
            return new(null, null, null, null);
        }

        var line = stream.Value;
        var codec = stream.Groups["codec"].Value.ToLowerInvariant();
        int? width = null;
        int? height = null;
        var resolution = Resolution().Match(line);
        if (resolution.Success)
        {
            // The pattern allows only 2 to 5 digits, so the value always fits in an int.
            width = int.Parse(resolution.Groups[1].Value, CultureInfo.InvariantCulture);
            height = int.Parse(resolution.Groups[2].Value, CultureInfo.InvariantCulture);
        }

        double? fps = null;
        var frameRate = FrameRate().Match(line);
        // A zero or unparsable rate stays null, so the keyframe interval uses the default rate
        // instead.
        if (frameRate.Success &&
            double.TryParse(frameRate.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedFps) &&
            parsedFps > 0)
        {
            fps = parsedFps;
        }

        return new ClipSource(codec, width, height, fps);
    }

    /// <summary>
    /// The plain hardware render: a two-second GOP at the source cadence, H.264 High, yuv420p
    /// (nv12 for QSV), faststart, copied audio, and the ≤1080p scale guard.
    /// </summary>
    public static string RenderArgs(
        string encoder,
        string rawPath,
        int startMs,
        int endMs,
        double? sourceFps,
        string outputPath)
    {
        // Two seconds of frames, rounded, so 30 fps gives 60, 59.94 gives 120, and an unknown rate
        // falls back to 60 fps and gives 120.
        var keyframeInterval = (int)Math.Round((sourceFps ?? DefaultFps) * 2);

        var pixelFormat = encoder == "h264_qsv" ? "nv12" : "yuv420p";

        // One keyframe every two seconds at the source cadence.
        var encoderCore = encoder switch
        {
            "h264_nvenc" => "-preset p5 -tune hq -profile:v high -rc vbr",
            "h264_amf" => "-usage transcoding -quality quality -profile:v high -rc vbr_peak",
            "h264_qsv" => "-preset slow -profile:v high",
            _ => throw new ArgumentOutOfRangeException(nameof(encoder), encoder, "not a hardware H.264 encoder"),
        };

        // Integer arithmetic makes the buffer 16000 * 3 / 2 = 24000 kbps, one and a half times the
        // peak rate.
        var maxBufferKbps = MaxBitrateKbps * 3 / 2;
        string[] args =
        [
            "-hide_banner",
            "-ss",
            Seconds(startMs),
            "-to",
            Seconds(endMs),
            "-i",
            Quote(rawPath),
            // v:0/a:0 pin the exported essence: an unpinned selection would pick every stream,
            // and a multi-track capture would interleave into the MP4.
            "-map",
            "0:v:0",
            "-map",
            "0:a:0?",
            "-vf",
            Quote($"scale=-2:'min({MaxHeight},ih)',format={pixelFormat}"),
            "-c:v",
            encoder,
            encoderCore,
            "-b:v",
            $"{TargetBitrateKbps}k",
            "-maxrate",
            $"{MaxBitrateKbps}k",
            "-bufsize",
            $"{maxBufferKbps}k",
            "-g",
            keyframeInterval.ToString(CultureInfo.InvariantCulture),
            "-c:a",
            "copy",
            "-movflags",
            "+faststart",
            "-n",
            Quote(outputPath),
        ];
        return string.Join(' ', args);
    }

    /// <summary>
    /// The conservative original-source clip action: stream copy, no render, no re-encode.
    /// </summary>
    public static string CopyArgs(string rawPath, int startMs, int endMs, string outputPath) =>
        string.Join(' ',
        [
            "-hide_banner",
            "-ss", Seconds(startMs),
            "-to", Seconds(endMs),
            "-i", Quote(rawPath),
            "-c", "copy",
            "-copypriorss", "1",
            "-avoid_negative_ts", "disabled",
            "-movflags", "+faststart",
            "-n", Quote(outputPath),
        ]);


    /// <summary>
    /// The styled render: the clip is framed to 9:16 (576x1024), optionally normalized to a
    /// 1280x720 landscape, or scaled to ≤1080p, and input and caption PNG overlays are composed
    /// over it. Without overlays it is the plain render with the framing filter swapped in.
    /// </summary>
    public static string StyledRenderArgs(
        string encoder,
        string rawPath,
        int startMs,
        int endMs,
        double? fps,
        string outputPath,
        string aspect,
        string? captionImage,
        bool includeAudio,
        string? cropMode = null,
        double cropCenterX = 0.5,
        bool preserveHud = false,
        bool normalizeLandscape = false,
        InputOverlay? inputs = null,
        int sourceWidth = 1920,
        int sourceHeight = 1080)
    {
        var args = RenderArgs(encoder, rawPath, startMs, endMs, fps, outputPath);
        // Validation runs after RenderArgs, so an unknown encoder is rejected before the framing
        // options are checked.
        ClipFraming.Validate(aspect, cropMode, cropCenterX, preserveHud);
        var pixelFormat = encoder == "h264_qsv" ? "nv12" : "yuv420p";
        // Must equal the filter text RenderArgs builds, including the pixel format, for the
        // replacements below to match.
        var sourceFilter = $"scale=-2:'min({MaxHeight},ih)',format={pixelFormat}";
        // Without landscape normalization, the non-vertical frame is only the height cap, with no
        // format step, because the format is appended afterwards.
        var framed = aspect == "9x16"
            ? ClipFraming.Filter(aspect, 576, 1024, cropMode, cropCenterX, preserveHud, "frame")
            : normalizeLandscape
                ? ClipFraming.Filter("16x9", 1280, 720, null, 0.5, false, "frame")
                : $"scale=-2:'min({MaxHeight},ih)'";
        if (captionImage is null && inputs is null)
        {
            // No styling → the plain filter with the framing swapped in.
            args = args.Replace(sourceFilter, $"{framed},format={pixelFormat}");
        }
        else
        {
            var nineBySixteen = aspect == "9x16";
            var (outputWidth, outputHeight) = OutputSize(aspect, normalizeLandscape, sourceWidth, sourceHeight);
            var inputArgs = new List<string>();
            var filters = new List<string> { $"[0:v:0]{framed}[framed]" };
            var videoLink = "framed";
            var clearAbove = 0;
            if (inputs is not null)
            {
                inputArgs.Add(inputs.InputArgs);
                // The main recording is input 0, so the count after adding is this overlay's input
                // index, which is always 1 here.
                filters.Add(inputs.Filter(
                    inputArgs.Count,
                    videoLink,
                    "inputs",
                    outputWidth,
                    outputHeight,
                    nineBySixteen,
                    endMs - startMs));
                videoLink = "inputs";
                // Passes the captions the height the input overlay occupies so they are not drawn
                // over it.
                clearAbove = inputs.ClearAbove(outputWidth, outputHeight, nineBySixteen);
            }

            if (captionImage is not null)
            {
                inputArgs.Add($"-i {Quote(captionImage)}");
                // The caption input's index is 2 when an input overlay was added before it,
                // otherwise 1.
                filters.Add($"[{videoLink}][{inputArgs.Count}:v:0]{ReelCommands.CaptionOverlay(nineBySixteen, clearAbove)}[captioned]");
                videoLink = "captioned";
            }

            // The pixel format is applied once, at the end of the whole graph, and its output is
            // labelled [v] for the -map below.
            var graph = string.Join(';', filters) + $";[{videoLink}]format={pixelFormat}[v]";
            args = args
                .Replace(
                    "-i " + Quote(rawPath),
                    "-i " + Quote(rawPath) + " " + string.Join(' ', inputArgs))
                .Replace("-map 0:v:0", "-map \"[v]\"")
                .Replace("-vf " + Quote(sourceFilter), "-filter_complex " + Quote(graph));
        }

        if (!includeAudio)
        {
            // Dropping "-c:a copy" leaves a double space in the arguments, which the command line
            // accepts.
            return args.Replace("-map 0:a:0?", "-an").Replace("-c:a copy", "");
        }

        return args;
    }

    /// <summary>Poster frame: the clip's middle frame, capped to the same ≤1080p contract as
    /// the encode.</summary>
    public static string PosterArgs(string clipPath, int durationMs, string posterPath)
    {
        string[] args =
        [
            "-hide_banner",
            "-ss",
            Seconds(Math.Max(0, durationMs / 2)),
            "-i",
            Quote(clipPath),
            "-frames:v",
            "1",
            "-vf",
            Quote($"scale=-2:'min({MaxHeight},ih)'"),
            "-pix_fmt",
            "yuvj420p",
            "-q:v",
            PosterQuality.ToString(CultureInfo.InvariantCulture),
            "-update",
            "1",
            "-n",
            Quote(posterPath),
        ];
        return string.Join(' ', args);
    }

    /// <summary>
    /// Up to three decimals without trailing zeros, so 1500 ms becomes "1.5" and 2000 ms becomes
    /// "2".
    /// </summary>
    private static string Seconds(int ms) => (ms / 1000.0).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Destination dimensions: 576×1024 for 9:16, 1280×720 for a normalized landscape,
    /// otherwise the source capped to 1080 lines with an even width.</summary>
    public static (int Width, int Height) OutputSize(
        string aspect,
        bool normalizeLandscape,
        int sourceWidth,
        int sourceHeight)
    {
        if (aspect == "9x16")
        {
            return (576, 1024);
        }

        if (normalizeLandscape)
        {
            return (1280, 720);
        }

        // Clamping to at least 2 keeps a zero or negative source size from dividing by zero or
        // giving a negative height.
        var height = Math.Min(MaxHeight, Math.Max(2, sourceHeight));
        var width = (int)Math.Round(Math.Max(2, sourceWidth) * height / (double)Math.Max(2, sourceHeight));
        // Adding width & 1 rounds an odd width up to even, so 2560x1440 gives 1920x1080 and
        // 1366x768 stays 1366x768.
        return (width + (width & 1), height);
    }

    private static string Quote(string value) => '"' + value + '"';

    [GeneratedRegex(@"Stream #\d+:\d+[^\n]*?: Video: (?<codec>[A-Za-z0-9_]+)[^\n]*")]
    private static partial Regex VideoStreamLine();

    [GeneratedRegex(@",\s(\d{2,5})x(\d{2,5})")]
    private static partial Regex Resolution();

    [GeneratedRegex(@",\s(\d+(?:\.\d+)?)\sfps")]
    private static partial Regex FrameRate();
}
