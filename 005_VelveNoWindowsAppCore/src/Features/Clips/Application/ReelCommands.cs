using System.Globalization;
using System.Text;

namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

/// <summary>
/// Pure command construction for clip creation. Given paths and options it
/// renders the FFmpeg command line; no process, media, or UI state. That
/// keeps every option exercisable by a deterministic test.
/// </summary>
public static partial class ReelCommands
{
    /// <summary>
    /// Caps a single clip and the summed reel including its one-second end card, so a reel's
    /// sources may total at most 119000 ms.
    /// </summary>
    public const int MaxDurationMs = 120_000;
    public const int EndCardMs = 1000;

    /// <summary>
    /// Upper bound on a shot's rate; ValidateShots rejects anything outside 1 to 32.
    /// </summary>
    public const double MaxRate = 32;

    /// <summary>
    /// Length of each per-shot audio fade in seconds, kept short so cuts between shots do not click
    /// yet little sound is lost.
    /// </summary>
    private const double AudioFadeSeconds = 0.04;

    /// <summary>Volume of a sped-up shot's audio: quieter above double speed.</summary>
    internal static double SpedUpVolume(double rate) => rate <= 2 ? 0.6 : 0.35;

    /// <summary>
    /// Builds one command that concatenates clip pieces and stills into a reel.
    /// <paramref name="aspect"/> is "16x9" or "9x16"; <paramref name="encoder"/>
    /// is an FFmpeg H.264 hardware encoder the caller selected.
    /// </summary>
    public static string RenderArgs(
        IReadOnlyList<Source> sources, string encoder, string aspect,
        string logoFile, string outputPath, string? cropMode = null,
        double cropCenterX = 0.5, bool preserveHud = false,
        string? reelCaptionImage = null) =>
        Render(sources, encoder, aspect, logoFile, outputPath,
            cropMode, cropCenterX, preserveHud, reelCaptionImage).Inline;

    public static Command Render(
        IReadOnlyList<Source> sources, string encoder, string aspect,
        string logoFile, string outputPath, string? cropMode = null,
        double cropCenterX = 0.5, bool preserveHud = false,
        string? reelCaptionImage = null)
    {
        // The sum is taken as long so many large durations cannot overflow int before the
        // comparison; the end card's 1000 ms counts toward the limit.
        if (sources.Count < 2
            || sources.Any(s => s.DurationMs <= 0 || s.StartMs < 0)
            || sources.Sum(s => (long)s.DurationMs) + EndCardMs > MaxDurationMs)
            throw new ArgumentException("Choose at least 2 clips totaling at most 119 seconds.");
        ValidateShots(sources);
        if (aspect is not ("16x9" or "9x16"))
            throw new ArgumentException("Unsupported reel aspect.");
        if (encoder is not ("h264_nvenc" or "h264_amf" or "h264_qsv"))
            throw new ArgumentException("Hardware H.264 is required.");
        // Reels always render at a fixed size per aspect, unlike Clip, which takes the caller's
        // width and height.
        var (width, height) = aspect == "9x16"
            ? (576, 1024) : (1280, 720);
        ClipFraming.Validate(aspect, cropMode, cropCenterX, preserveHud);
        var graph = new PieceGraph(aspect, width, height, cropMode, cropCenterX, preserveHud);
        graph.AddVideos(sources);
        // Inputs must be added in this order: videos first, then the logo, extras, and reel
        // caption, because filters refer to them by the index AddInput returns.
        var logo = graph.AddInput("-loop 1 -framerate 30 -i " + Quote(logoFile));
        graph.AddExtras(sources);
        var reelCaption = reelCaptionImage is null ? -1
            : graph.AddInput("-i " + Quote(reelCaptionImage));
        // Fades are on here so neighbouring pieces blend at each concat joint; Clip passes false.
        for (var i = 0; i < sources.Count; i++)
            graph.AddPiece(i, sources[i], fades: true);
        var f = graph.Filter;
        f.Add($"color=c=0x0e0d0b:s={width}x{height}:r=30:d=1[endbg]");
        f.Add($"[{logo}:v:0]scale={width / 2}:-2,setsar=1[logo]");
        // The logo card is held to exactly one second to match EndCardMs and the one-second silent
        // audio below, keeping concat's video and audio in step.
        f.Add("[endbg][logo]overlay=x=(W-w)/2:y=(H-h)/2:shortest=1,trim=duration=1,setpts=PTS-STARTPTS,"
            + "fade=t=in:d=0.12,fade=t=out:st=0.88:d=0.12,format=yuv420p[endv]");
        f.Add("anullsrc=r=48000:cl=stereo,atrim=duration=1[enda]");
        var seq = string.Concat(Enumerable.Range(0, sources.Count).Select(i => $"[v{i}][a{i}]"));
        // Without a reel caption, every piece and the end card join in one concat; with one, the
        // caption is laid over the joined pieces only, so it never shows on the logo card.
        if (reelCaption < 0)
            f.Add($"{seq}[endv][enda]concat=n={sources.Count + 1}:v=1:a=1[v][a]");
        else
        {
            // The caption is raised above the tallest input overlay across all sources, since one
            // overlay spans the whole joined reel.
            var clearAbove = sources.Max(s =>
                s.Inputs?.ClearAbove(width, height, aspect == "9x16") ?? 0);
            f.Add($"{seq}concat=n={sources.Count}:v=1:a=1[pv][pa]");
            f.Add($"[pv][{reelCaption}:v:0]{CaptionOverlay(aspect == "9x16", clearAbove)}[pvc]");
            f.Add("[pvc][pa][endv][enda]concat=n=2:v=1:a=1[v][a]");
        }
        // QSV is fed nv12; the other hardware encoders take yuv420p.
        var pxFormat = encoder == "h264_qsv" ? "nv12" : "yuv420p";
        var inputs = string.Join(' ', graph.Inputs);
        var filter = string.Join(';', f);
        var output =
            $"-map \"[v]\" -map \"[a]\" -c:v {encoder} -pix_fmt {pxFormat} " +
            $"-b:v 8000k -maxrate 12000k -bufsize 16000k -c:a aac -b:a 160k " +
            $"-movflags +faststart -n {Quote(outputPath)}";
        return new Command(inputs, filter, output);
    }

    /// <summary>
    /// A built clip as structured pieces rather than one undifferentiated
    /// argument string: the inputs, the filter-graph, and the output options
    /// are passed to FFmpeg separately so the graph can be handed over as a
    /// script file (FFmpeg's <c>-/filter_complex</c>) instead of an inline
    /// argument. A long graph is what overflows the shell's command-line
    /// limit, and the number of shots in it is not capped.
    /// </summary>
    public sealed record Command(string Inputs, string FilterGraph, string Output)
    {
        /// <summary>The full invocation, graph read from a script file.</summary>
        public string Arguments(string filterScriptPath) =>
            $"-hide_banner {Inputs} -/filter_complex {Quote(filterScriptPath)} {Output}";

        /// <summary>
        /// The same invocation with the graph inlined as an argument.
        /// </summary>
        public string Inline =>
            $"-hide_banner {Inputs} -filter_complex {Quote(FilterGraph)} {Output}";
    }

    public static string ClipArgs(
        Source source, string encoder, string aspect, int width, int height, string outputPath,
        string? cropMode = null, double cropCenterX = 0.5, bool preserveHud = false) =>
        Clip(source, encoder, aspect, width, height, outputPath,
            cropMode, cropCenterX, preserveHud).Inline;

    public static Command Clip(
        Source source, string encoder, string aspect, int width, int height, string outputPath,
        string? cropMode = null, double cropCenterX = 0.5, bool preserveHud = false)
    {
        // A clip has no end card, so the full 120000 ms is allowed here.
        if (source.DurationMs <= 0 || source.StartMs < 0 || source.DurationMs > MaxDurationMs)
            throw new ArgumentException("A clip must be between 0 and 120 seconds.");
        ValidateShots([source]);
        if (aspect is not ("16x9" or "9x16"))
            throw new ArgumentException("Unsupported clip aspect.");
        if (encoder is not ("h264_nvenc" or "h264_amf" or "h264_qsv"))
            throw new ArgumentException("Hardware H.264 is required.");
        // H.264 with 4:2:0 chroma needs even dimensions, which is why odd sizes are rejected up
        // front.
        if (width < 2 || height < 2 || width % 2 != 0 || height % 2 != 0)
            throw new ArgumentException("The frame must be even-sized.");
        ClipFraming.Validate(aspect, cropMode, cropCenterX, preserveHud);
        var graph = new PieceGraph(aspect, width, height, cropMode, cropCenterX, preserveHud);
        graph.AddVideos([source]);
        graph.AddExtras([source]);
        graph.AddPiece(0, source, fades: false);
        var pxFormat = encoder == "h264_qsv" ? "nv12" : "yuv420p";
        return new Command(
            string.Join(' ', graph.Inputs),
            string.Join(';', graph.Filter),
            $"-map \"[v0]\" -map \"[a0]\" -c:v {encoder} -pix_fmt {pxFormat} " +
            $"-b:v 12000k -maxrate 16000k -bufsize 24000k -c:a aac -b:a 160k " +
            $"-movflags +faststart -n {Quote(outputPath)}");
    }

    private static void ValidateShots(IReadOnlyList<Source> sources)
    {
        // Only sources that have shots are checked; a shot must be non-empty, start at or after
        // zero and run at 1x to 32x.
        if (sources.Any(s => s.Shots is { Count: > 0 } shots
            && shots.Any(x => x.EndMs <= x.StartMs || x.StartMs < 0
                || x.Rate is not (>= 1 and <= MaxRate))))
            throw new ArgumentException("A condensed play has an invalid part.");
    }

    /// <summary>
    /// Groups consecutive shots into runs: a shot joins the previous run only when it starts
    /// exactly where that run ends and is not marked CutBefore, so each run can be read as one
    /// contiguous trim of the source.
    /// </summary>
    static List<List<Shot>> Runs(IReadOnlyList<Shot> shots)
    {
        var runs = new List<List<Shot>>();
        foreach (var s in shots)
        {
            if (runs.Count > 0 && !s.CutBefore
                && s.StartMs == runs[^1][^1].EndMs)
                runs[^1].Add(s);
            else
                runs.Add([s]);
        }
        return runs;
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot whatever the machine locale, as FFmpeg
    /// expects; for example 1500 gives "1.5".
    /// </summary>
    static string Seconds(int ms) => (ms / 1000.0).ToString("0.###",
        CultureInfo.InvariantCulture);

    static string Num(double v) => v.ToString("0.####",
        CultureInfo.InvariantCulture);

    /// <summary>
    /// Wraps the caption's first 80 characters into lines of at most 32
    /// characters, or 20 on an output narrower than 960 pixels. Words that
    /// would overfill a line move to the next; a word that is itself longer
    /// than a line is split across them rather than dropped.
    /// </summary>
    public static string FormatCaption(string text, int outputWidth)
    {
        var per = outputWidth >= 960 ? 32 : 20;
        // Control characters are dropped and every kind of whitespace becomes a plain space before
        // the 80-rune limit is applied, so counting is by rune rather than by UTF-16 unit.
        var queue = text.Trim().EnumerateRunes()
            .Where(r => !Rune.IsControl(r)).Take(80)
            .Select(r => Rune.IsWhiteSpace(r) ? " " : r.ToString()).ToList();
        var lines = new List<string>();
        while (queue.Count > per)
        {
            // Looks one past the line width so a space sitting right after a full line still
            // counts as a break point.
            var cut = queue.GetRange(0, per + 1).FindLastIndex(e => e == " ");
            // No space, or only a leading one, means the word is longer than a line, so it is
            // split hard at the width.
            if (cut <= 0) cut = per;
            lines.Add(string.Concat(queue.Take(cut)).Trim());
            queue.RemoveRange(0, cut);
            while (queue.Count > 0 && queue[0] == " ") queue.RemoveAt(0);
        }
        if (queue.Count > 0) lines.Add(string.Concat(queue).Trim());
        // Lines that trim to empty are dropped, so whitespace-only text yields an empty string.
        return string.Join('\n', lines.Where(l => l.Length > 0));
    }

    /// <summary>
    /// In landscape the caption sits 14% of the height above the bottom, or higher still when an
    /// input overlay needs clearAbove pixels free beneath it.
    /// </summary>
    internal static string CaptionOverlay(bool portrait, int clearAbove = 0) => portrait
        ? "overlay=x='W*0.06':y='H*0.30'"
        : clearAbove > 0
            ? $"overlay=x='W*0.035':y='H-h-max(H*0.14,{clearAbove})'"
            : $"overlay=x='W*0.035':y='H-h-H*0.14'";

    internal static string CounterOverlay(bool portrait) => portrait
        ? "overlay=x='W-w-W*0.06':y='H*0.30'"
        : "overlay=x='W-w-W*0.035':y='H*0.08'";

    /// <summary>Total milliseconds of the output the shots add up to.</summary>
    public static int ShotsDurationMs(IReadOnlyList<Shot> shots) =>
        (int)Math.Round(shots.Sum(s => (s.EndMs - s.StartMs) / s.Rate));

    /// <summary>
    /// Wraps in double quotes without escaping, so a value that itself contains a quote is passed
    /// through unchanged.
    /// </summary>
    static string Quote(string value) => "\"" + value + "\"";
}
