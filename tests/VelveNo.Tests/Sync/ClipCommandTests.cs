/*
 * Runs a real ffmpeg to build a short test recording and checks the clip pipeline against it. The
 * steps are probing the source, confirming its decoder, naming a unique clip file, cutting by
 * stream copy with progress reports, and reading the clip's duration back. The second test checks
 * render arguments and output size without running a render. It also checks that a missing ffmpeg
 * raises FfmpegNotFoundException and is found once an executable appears at that path.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Clips.Application;
using VelveNo.WindowsApp.Core.Features.Clips.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.Tests.Sync;

// A17: a clip is cut from a recording by ffmpeg with the clip command lines, and the result is read back.
public sealed class ClipCommandTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes with everything in
    /// it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("velveno-clips-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static FfmpegRunner Runner(string path = "ffmpeg") =>
        new(Options.Create(new MediaToolsOptions { FfmpegPath = path }), NullLogger<FfmpegRunner>.Instance);

    [Fact]
    public async Task A_stream_copy_clip_is_cut_and_probed()
    {
        var raw = Path.Combine(_dir, "recording one.mp4");
        var ffmpeg = Runner();
        // Makes a 4 s, 320x240, 30 fps H.264 source with a keyframe every 30 frames. The quotes
        // keep the space in the file name intact.
        await ffmpeg.RunAsync($"-hide_banner -f lavfi -i testsrc=size=320x240:rate=30 -t 4 -c:v libx264 -g 30 -pix_fmt yuv420p \"{raw}\"", CancellationToken.None);

        var source = ClipCommands.ParseSource(await ffmpeg.ProbeAsync(raw, CancellationToken.None));
        Assert.Equal(new ClipSource("h264", 320, 240, 30), source);
        Assert.True(await ffmpeg.HasDecoderAsync(ClipCommands.DecodersFor(source.VideoCodec).Single(), CancellationToken.None));

        // The slash and the doubled space are cleaned out of the title, giving "ace round 3.mp4".
        var clip = ClipFiles.UniqueClipPath(_dir, "ace/round  3", 1000, 3000);
        Assert.Equal("ace round 3.mp4", Path.GetFileName(clip));
        var progress = new List<TimeSpan>();
        await ffmpeg.RunAsync(ClipCommands.CopyArgs(raw, 1000, 3000, clip), CancellationToken.None, progress.Add);
        Assert.NotEmpty(progress);
        var duration = ClipFiles.ParseDurationMs(await ffmpeg.ProbeAsync(clip, CancellationToken.None));
        // A stream copy of 1000 to 3000 ms can only start and stop near keyframes, here one per
        // second, so the result is allowed to fall anywhere from 1.5 to 2.6 s.
        Assert.InRange(duration!.Value, 1500, 2600);

        // -n: an existing output is never overwritten; the failure carries ffmpeg's tail.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => ffmpeg.RunAsync(ClipCommands.CopyArgs(raw, 1000, 3000, clip), CancellationToken.None));
        Assert.Contains("already exists", again.Message);
    }

    [Fact]
    public async Task Render_lines_need_a_hardware_encoder_and_a_missing_ffmpeg_is_named()
    {
        Assert.Null(ClipCommands.H264EncoderFor("software"));
        // RenderArgs rejects a software encoder such as libx264.
        Assert.Throws<ArgumentOutOfRangeException>(() => ClipCommands.RenderArgs("libx264", "a.mp4", 0, 1000, 30, "b.mp4"));
        // Milliseconds become seconds in the arguments (1500 gives 1.5, 4000 gives 4). The
        // expected -g 120 is about two seconds at 59.94 fps.
        var render = ClipCommands.RenderArgs("h264_nvenc", "a.mp4", 1500, 4000, 59.94, "b.mp4");
        Assert.Contains("-ss 1.5 -to 4 -i \"a.mp4\"", render);
        Assert.Contains("-g 120", render);
        Assert.Contains("-n \"b.mp4\"", render);
        // A 2560x1440 source under the 16x9 setting is expected to come out at 1920x1080.
        Assert.Equal((1920, 1080), ClipCommands.OutputSize("16x9", false, 2560, 1440));
        using (var logo = ReelBrandAssets.OpenLogo()) Assert.True(logo.Length > 0);

        var missing = Path.Combine(_dir, "no-ffmpeg");
        var runner = Runner(missing);
        await Assert.ThrowsAsync<FfmpegNotFoundException>(() => runner.ProbeAsync("x.mp4", CancellationToken.None));
        // The failed decoder listing is not kept: once ffmpeg is there, the next call finds it.
        await Assert.ThrowsAsync<FfmpegNotFoundException>(() => runner.HasDecoderAsync("h264", CancellationToken.None));
        // A shell script at the missing path forwards its arguments to ffmpeg on PATH, and the
        // execute bit lets the runner start it. These steps need a Unix host.
        File.WriteAllText(missing, "#!/bin/sh\nexec ffmpeg \"$@\"\n");
        File.SetUnixFileMode(missing, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.True(await runner.HasDecoderAsync("h264", CancellationToken.None));
    }
}
