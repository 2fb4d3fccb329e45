/*
 * Builds the FFmpeg input list and filter-graph text for each clip piece, ending every piece in
 * the stream labels [v{i}] and [a{i}]. Callers run AddVideos, then AddExtras, then AddPiece once
 * per source. The first two fill Inputs and record which input index belongs to which source, run,
 * caption, counter mark or overlay. AddPiece then reads those maps to name its inputs. Input
 * numbers are positions in Inputs, so the order of AddInput calls fixes every "[n:v:0]" reference
 * in Filter.
 */
namespace VelveNo.WindowsApp.Core.Features.Clips.Application;

public static partial class ReelCommands
{
    /// <summary>
    /// Shared construction for a clip's filter graph. A piece is either a
    /// whole source (one [v{i}][a{i}]) or one action sequence condensed from
    /// it, with each run of contiguous shots one trimmed input carrying
    /// its own retiming. Frame picking via select could not do
    /// this: it keeps timestamps, which snap back to ~0 when concat joins the
    /// inputs, so every later run overlaps the first.
    /// </summary>
    private sealed class PieceGraph
    {
        public PieceGraph(string aspect, int width, int height, string? cropMode, double cropCenterX, bool preserveHud)
        {
            _aspect = aspect;
            _width = width;
            _height = height;
            _cropMode = cropMode;
            _cropCenterX = cropCenterX;
            _preserveHud = preserveHud;
            Inputs = [];
            Filter = [];
            // Only the exact string "9x16" counts as portrait; this flag picks the caption,
            // counter and overlay placements.
            _portrait = _aspect == "9x16";
            _sourceInput = [];
            _runInputs = [];
            _captionIndex = [];
            _counterIndex = [];
            _overlayIndex = [];
        }

        string _aspect; int _width; int _height; string? _cropMode; double _cropCenterX; bool _preserveHud;

        /// <summary>
        /// Each framing chain passes its own tag, either f{i} or f{i}r{j}, so chains built for
        /// different pieces or runs get different tags.
        /// </summary>
        string QualityAt(string tag) => ClipFraming.Filter(
            _aspect, _width, _height, _cropMode, _cropCenterX, _preserveHud, tag);

        public List<string> Inputs { get; }
        public List<string> Filter { get; }
        readonly bool _portrait;
        /// <summary>
        /// One entry per source, in source order, holding -1 when the source is split into run
        /// inputs instead.
        /// </summary>
        readonly List<int> _sourceInput;
        /// <summary>
        /// Maps a source index to its contiguous runs, each with the input index that was seeked to
        /// that run.
        /// </summary>
        readonly Dictionary<int, List<(int Input, List<Shot> Shots)>> _runInputs;
        readonly Dictionary<int, int> _captionIndex;
        /// <summary>
        /// Keyed by source index and the position of the mark in that source's Counter list.
        /// </summary>
        readonly Dictionary<(int Piece, int Event), int> _counterIndex;
        readonly Dictionary<int, int> _overlayIndex;

        public int AddInput(string args)
        {
            Inputs.Add(args);
            // FFmpeg numbers inputs in the order they appear, so the returned position is the
            // index used in filter labels.
            return Inputs.Count - 1;
        }

        public void AddVideos(IReadOnlyList<Source> sources)
        {
            for (var i = 0; i < sources.Count; i++)
            {
                var s = sources[i];
                if (s.Shots is { Count: > 0 } shots)
                {
                    var runs = new List<(int, List<Shot>)>();
                    foreach (var run in Runs(shots))
                    {
                        // A run is seeked as a single span. For example, contiguous shots
                        // 1000–3000 and 3000–5000 give "-ss 1 -t 4".
                        var begin = run[0].StartMs;
                        var end = run[^1].EndMs;
                        runs.Add((AddInput(
                            $"-ss {Seconds(begin)} -t {Seconds(end - begin)} -i {Quote(s.Path)}"), run));
                    }
                    _runInputs[i] = runs;
                    // The placeholder keeps _sourceInput indexed by source position even when a
                    // source has no whole-file input.
                    _sourceInput.Add(-1);
                }
                else
                    _sourceInput.Add(AddInput((s.StartMs > 0 ? "-ss " + Seconds(s.StartMs) + " " : "")
                        + "-i " + Quote(s.Path)));
            }
        }

        public void AddExtras(IReadOnlyList<Source> sources)
        {
            for (var i = 0; i < sources.Count; i++)
            {
                if (sources[i].CaptionImage is { } image)
                    _captionIndex[i] = AddInput("-i " + Quote(image));
            }
            // The separate loops group the inputs: all captions come first, then all counter
            // marks, then all overlays.
            for (var i = 0; i < sources.Count; i++)
                for (var n = 0; n < (sources[i].Counter?.Count ?? 0); n++)
                    _counterIndex[(i, n)] = AddInput("-i " + Quote(sources[i].Counter![n].Image));
            for (var i = 0; i < sources.Count; i++)
                if (sources[i].Inputs is { } overlay)
                    _overlayIndex[i] = AddInput(overlay.InputArgs);
        }

        public void AddPiece(int i, Source source, bool fades)
        {
            var f = Filter;
            var duration = Seconds(source.DurationMs);
            // The fade-out starts 120 ms before the end. A 5000 ms piece gets st=4.88, and Max
            // keeps st at 0 for pieces shorter than that.
            var fade = fades
                ? ",fade=t=in:d=0.12,fade=t=out:st=" + Seconds(Math.Max(0, source.DurationMs - 120)) + ":d=0.12" : "";
            string video;
            if (_runInputs.TryGetValue(i, out var runs))
            {
                var joins = new List<string>();
                for (var j = 0; j < runs.Count; j++)
                {
                    var (input, shots) = runs[j];
                    var begin = shots[0].StartMs;
                    var times = new List<string>();
                    // t accumulates output seconds. After the loop it is the retimed length of the
                    // whole run.
                    double t = 0;
                    foreach (var s in shots)
                    {
                        var a = (s.StartMs - begin) / 1000.0;
                        var b = (s.EndMs - begin) / 1000.0;
                        // This is a piecewise time map: a frame at T in [a,b) lands at
                        // t+(T−a)/Rate. With shots at 0–2 s (rate 1) and 2–6 s (rate 2), T=4 maps
                        // to 2+(4−2)/2=3, and the run lasts 4 s.
                        times.Add(
                            $"gte(T,{Num(a)})*lt(T,{Num(b)})*({Num(t)}+(T-{Num(a)})/{Num(s.Rate)})");
                        t += (b - a) / s.Rate;
                    }
                    // Runs after the first fade in from white for 0.14 s, which marks the jump
                    // between runs.
                    var fadeIn = j > 0
                        ? ",fade=t=in:st=0:d=0.14:color=white" : "";
                    // The first setpts zeroes the run's timestamps so that T matches the offsets a
                    // and b, which are measured from the run's first shot.
                    f.Add($"[{input}:v:0]setpts=PTS-STARTPTS,"
                        + $"setpts='({string.Join('+', times)})/TB',fps=30,{QualityAt($"f{i}r{j}")},format=yuv420p{fadeIn}"
                        + $"[r{i}v{j}]");
                    if (source.IncludeAudio)
                    {
                        // Per-shot streams: each one is cut to its own shot and
                        // held to the duration the video retimed, instead of
                        // letting audio from the next shot through.
                        var streams = new List<string>();
                        // The run's audio is split into one copy per shot, and each copy is cut to
                        // its own shot below.
                        f.Add($"[{input}:a:0]aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo,"
                            + $"asetpts=PTS-STARTPTS,asplit={shots.Count}"
                            + string.Concat(Enumerable.Range(0, shots.Count)
                                .Select(n => $"[r{i}s{j}x{n}]")));
                        for (var n = 0; n < shots.Count; n++)
                        {
                            var s = shots[n];
                            var tag = $"r{i}p{j}x{n}";
                            // The offset is measured from the run's first shot because the input
                            // itself was seeked there.
                            var offset = (s.StartMs - shots[0].StartMs) / 1000.0;
                            var length = (s.EndMs - s.StartMs) / 1000.0;
                            var retimed = length / s.Rate;
                            // Sped-up audio is padded and trimmed to the
                            // retimed length of its shot.
                            var setRate = s.Rate == 1 ? ""
                                : $"atempo={Num(s.Rate)},"
                                    + $"volume={Num(SpedUpVolume(s.Rate))},"
                                    + $"apad,atrim=duration={Num(retimed)},";
                            // Each shot fades in and out on its own, so a shot
                            // standing alone gets the same treatment as one
                            // sitting in a group.
                            f.Add($"[r{i}s{j}x{n}]atrim=start={Num(offset)}:end={Num(offset + length)},"
                                + $"asetpts=PTS-STARTPTS,apad,atrim=duration={Num(length)},"
                                + $"{setRate}"
                                + $"afade=t=in:d={Num(AudioFadeSeconds)},"
                                + $"afade=t=out:st={Num(Math.Max(0, retimed - AudioFadeSeconds))}:d={Num(AudioFadeSeconds)}"
                                + $"[{tag}]");
                            streams.Add($"[{tag}]");
                        }
                        f.Add(string.Concat(streams) + $"concat=n={streams.Count}:v=0:a=1[r{i}a{j}]");
                    }
                    else
                        f.Add($"anullsrc=r=48000:cl=stereo,atrim=duration={Num(t)}[r{i}a{j}]");
                    joins.Add($"[r{i}v{j}][r{i}a{j}]");
                }
                f.Add(string.Concat(joins) + $"concat=n={runs.Count}:v=1:a=1[q{i}][qa{i}]");
                // The joined runs are trimmed to DurationMs, which may be shorter than the sum of
                // the retimed shots.
                video = $"[q{i}]trim=duration={duration},setpts=PTS-STARTPTS{fade}";
            }
            else
            {
                // A whole source was already seeked to StartMs by its input options, so trimming
                // from zero takes DurationMs of footage.
                video = $"[{_sourceInput[i]}:v:0]trim=duration={duration},setpts=PTS-STARTPTS,fps=30,{QualityAt($"f{i}")},format=yuv420p{fade}";
            }
            var extras = source.Counter ?? [];
            // With no overlay, caption or counter, the framed video goes straight to [v{i}].
            // Otherwise it passes through the chain c, i, k and n labels.
            if (source.CaptionImage is null && source.Inputs is null && extras.Count == 0)
                f.Add($"{video}[v{i}]");
            else
            {
                f.Add($"{video}[c{i}]");
                var clip = $"c{i}";
                var clearAbove = 0;
                if (source.Inputs is { } overlay)
                {
                    f.Add(overlay.Filter(_overlayIndex[i], clip, $"i{i}",
                        _width, _height, _portrait, source.DurationMs));
                    clip = $"i{i}";
                    // The overlay reports how far its content reaches, and the landscape caption
                    // is raised above that.
                    clearAbove = overlay.ClearAbove(_width, _height, _portrait);
                }
                if (source.CaptionImage is not null)
                {
                    f.Add($"[{clip}][{_captionIndex[i]}:v:0]{CaptionOverlay(_portrait, clearAbove)}"
                        + $"[k{i}]");
                    clip = $"k{i}";
                }
                for (var n = 0; n < extras.Count; n++)
                {
                    var point = extras[n];
                    // The counter is shown from AtMs up to 1 ms before UntilMs. AtMs 2000 and
                    // UntilMs 3500 give between(t,2,3.499), and Max keeps the end from falling
                    // before the start.
                    f.Add($"[{clip}][{_counterIndex[(i, n)]}:v:0]{CounterOverlay(_portrait)}"
                        + $":enable='between(t,{Seconds(point.AtMs)},{Seconds(Math.Max(point.AtMs, point.UntilMs - 1))})'"
                        + $"[n{i}x{n}]");
                    clip = $"n{i}x{n}";
                }
                // The overlays above may change the pixel format, so the chain is converted back
                // to yuv420p before it becomes [v{i}].
                f.Add($"[{clip}]format=yuv420p[v{i}]");
            }
            // Run audio is padded and trimmed to DurationMs so it matches the trimmed video.
            if (_runInputs.ContainsKey(i))
                f.Add($"[qa{i}]apad,atrim=duration={duration}[a{i}]");
            else
                f.Add(source.IncludeAudio
                    ? $"[{_sourceInput[i]}:a:0]atrim=duration={duration},"
                        + "asetpts=PTS-STARTPTS,aresample=48000,"
                        + $"aformat=sample_fmts=fltp:channel_layouts=stereo,apad,atrim=duration={duration}[a{i}]"
                    : $"anullsrc=r=48000:cl=stereo,atrim=duration={duration}[a{i}]");
        }
    }
}
