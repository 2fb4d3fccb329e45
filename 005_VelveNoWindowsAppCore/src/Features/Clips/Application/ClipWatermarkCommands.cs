/*
 * Builds the ffmpeg arguments that overlay a watermark PNG on a finished clip, and writes that PNG
 * through ClipTextImages. WritePlate and RenderArgs take their layout from the same Scale and
 * Margin helpers, so the Plate that WritePlate returns must be passed to RenderArgs, whose Inset
 * cancels the plate's transparent shadow padding. HandleText normalises a profile handle, and
 * HandleFontPx then picks a size at which it fits.
 */
using System.Globalization;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;
/// <summary>The post-cut render: one overlay pass with audio stream copy and faststart on the finished clip.</summary>
public static class ClipWatermarkCommands
{
    public static string RenderArgs(
        string source, string plate, ClipTextImages.Plate plateSize, string encoder,
        string output, int width, int height, int durationMs, bool reel)
    {
        // Any encoder name other than these three throws before arguments are built.
        if (encoder is not ("h264_nvenc" or "h264_amf" or "h264_qsv"))
            throw new ArgumentException("Hardware H.264 is required.");
        var scale = Scale(width, height);
        // For a reel the mark stops before the end card; a 30000 ms clip without a reel gives
        // "30", so the overlay shows while t < 30.
        var endS = (Math.Max(0, durationMs - (reel ? ReelCommands.EndCardMs : 0)) / 1000.0)
            .ToString("0.###", CultureInfo.InvariantCulture);
        var enable = $"enable='lt(t,{endS})'";
        // The QSV encoder is handed nv12 frames; the other encoders take yuv420p.
        var encodeFormat = encoder == "h264_qsv" ? "nv12" : "yuv420p";
        var pad = Margin(scale);
        var offset = (pad - plateSize.Inset).ToString(CultureInfo.InvariantCulture);
        // Shifts the overlay so the visible content, not the padded canvas, sits Margin pixels
        // from the corner: pad 16 and inset 12 give "-4"; pad 8 and inset 10 give "+2".
        var position = pad >= plateSize.Inset ? $"-{offset}" : $"+{-(pad - plateSize.Inset)}";
        var filter = FormattableString.Invariant(
            $"[0:v:0][1:v:0]overlay=x=W-w{position}:y=H-h{position}:{enable},format={encodeFormat}[v]");
        // 0:a:0? maps the first audio stream only if one exists, and -n makes ffmpeg refuse to
        // overwrite an existing output.
        return
            $"-hide_banner -i {Quote(source)} -i {Quote(plate)} " +
            $"-filter_complex {Quote(filter)} -map \"[v]\" -map 0:a:0? " +
            $"-c:v {encoder} -b:v 8000k -maxrate 12000k -bufsize 16000k " +
            $"-c:a copy -movflags +faststart -n {Quote(output)}";
    }

    /// <summary>Builds the brand mark as one transparent image.</summary>
    public static ClipTextImages.Plate WritePlate(string? handleText, int width, int height, string path)
    {
        var scale = Scale(width, height);
        var handlePx = HandleFontPx(handleText, width, scale);
        using var logo = ReelBrandAssets.OpenLogo();
        return ClipTextImages.Watermark(
            logo, LogoWidth(scale), handlePx is null ? null : handleText,
            handlePx ?? 0, scale, path);
    }

    /// <summary>
    /// Scale is relative to 1280x720, limited by whichever side is smaller in proportion.
    /// </summary>
    private static double Scale(int width, int height) => Math.Min(width / 1280d, height / 720d);
    private static int Margin(double scale) => Math.Max(8, (int)Math.Round(16d * scale));
    /// <summary>
    /// The logo width is rounded down to an even number with a floor of 60: at scale 1.5 it is 180.
    /// </summary>
    private static int LogoWidth(double scale) => Math.Max(60, (int)Math.Round(120d * scale) / 2 * 2);

    /// <summary>Normalises profile text to the canonical overlay value, or returns null for input that is not safe to draw.</summary>
    public static string? HandleText(string? handle)
    {
        // "  @@bob " becomes "@bob", because every leading @ is trimmed before one is added back.
        var value = handle?.Trim().TrimStart('@');
        return string.IsNullOrWhiteSpace(value) || value.Length > 50 ||
               !value.All(c => char.IsLetterOrDigit(c) || c is ' ' or '\'' or '-' or '.' or '_')
            ? null
            : $"@{value}";
    }

    private static int? HandleFontPx(string? text, int width, double scale)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Tries sizes from round(20 × scale), at least 12, down to 10, keeping the first whose ink
        // plus 5% fits 26% of the frame width; if none fits, the handle is dropped.
        for (var px = Math.Max(12, (int)Math.Round(20d * scale)); px >= 10; px--)
            if (ClipTextImages.HandleInkWidth(text, px) * 1.05 <= width * .26) return px;
        return null;
    }

    private static string Quote(string value) => $"\"{value}\"";
}
