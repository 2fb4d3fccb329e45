using System.Globalization;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>
/// One rendered input overlay (a numbered sequence of frames) composited over the bottom-left corner of the reel.
/// </summary>
public sealed record InputOverlay(string FramesDir, int Fps, string Kind, int FrameWidth, int FrameHeight)
{
    public const string Pattern = "frame_%05d.png";

    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// The overlay whose frames sit in <paramref name="framesDir"/>, sized from the first frame's PNG
    /// header (IHDR width and height); null when that frame is missing or is not a PNG.
    /// </summary>
    public static InputOverlay? Open(string framesDir, int fps, string kind)
    {
        try
        {
            using var file = File.OpenRead(Path.Combine(framesDir, string.Format(CultureInfo.InvariantCulture, "frame_{0:D5}.png", 1)));
            Span<byte> header = stackalloc byte[24];
            if (file.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length || !header[..8].SequenceEqual(PngSignature))
                return null;
            var width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header[16..]);
            var height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header[20..]);
            return width > 0 && height > 0 ? new InputOverlay(framesDir, fps, kind, width, height) : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public string InputArgs => $"-framerate {Fps} -start_number 1 -i \"{Path.Combine(FramesDir, Pattern)}\"";

    public int WidthFor(int outputWidth, bool portrait)
    {
        // Share of the output width: keyboard frames get more than mouse frames, and portrait more
        // than landscape. For 1920 landscape keyboard, 1920 * 0.255 = 489.6, giving 490.
        var percent = Kind == "keyboard" ? portrait ? 0.52 : 0.255 : portrait ? 0.40 : 0.195;
        return Even((int)Math.Round(outputWidth * percent));
    }

    public int HeightFor(int width) => Even((int)Math.Round(width * (double)FrameHeight / FrameWidth));

    /// <summary>
    /// Scales 16 px from a 1280x720 baseline by the tighter axis, floored at 8. 1920x1080 gives 24.
    /// </summary>
    public static int Margin(int outputWidth, int outputHeight) => Math.Max(8, (int)Math.Round(16.0 * Math.Min(outputWidth / 1280.0, outputHeight / 720.0)));

    /// <summary>Height taken up at the bottom of the output by this overlay, including a margin above and below it.</summary>
    public int ClearAbove(int outputWidth, int outputHeight, bool portrait) => 2 * Margin(outputWidth, outputHeight) + HeightFor(WidthFor(outputWidth, portrait));

    public string Filter(int input, string main, string output, int outputWidth, int outputHeight, bool portrait, int durationMs)
    {
        var margin = Margin(outputWidth, outputHeight);
        // Invariant culture keeps a '.' decimal separator in the filter text whatever the machine
        // locale.
        var seconds = (durationMs / 1000d).ToString("0.###", CultureInfo.InvariantCulture);
        // Trim ends the overlay at the clip's length. Scale height -2 keeps the aspect ratio with
        // an even height. eof_action=repeat holds the last frame if the frames run out first.
        return $"[{input}:v:0]trim=duration={seconds},setpts=PTS-STARTPTS,scale={WidthFor(outputWidth, portrait)}:-2,format=rgba[ov{input}];" +
            $"[{main}][ov{input}]overlay=x={margin}:y=H-h-{margin}:eof_action=repeat[{output}]";
    }

    /// <summary>
    /// Rounds odd values up to even and never returns below 2, so the scaled overlay has even
    /// dimensions, e.g. 327 becomes 328.
    /// </summary>
    private static int Even(int value) => Math.Max(2, value + (value & 1));
}
