/*
 * Tests four capture and recording pieces on their own. The frame bus fans each captured frame out
 * to per-kind subscriptions and calls a release callback once no reader still holds the frame. The
 * WAV writer's output is read back by the header repair. The game process monitor is driven by
 * explicit Scan calls against a real child process, and the encoder probe is pointed at a small
 * shell script named ffmpeg. Each test removes its temporary files in a finally block or through
 * using.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using VelveNo.Models;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Monitoring.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.Tests.Devices;

public class DevicesTests
{
    [Fact]
    public async Task FrameBus_hands_each_frame_to_every_subscriber_and_releases_it_after_the_last()
    {
        var released = new List<ulong>();
        // The callback records each frame id at the moment the bus gives the frame up, so the list
        // shows both whether and in what order releases happened.
        var bus = new FrameBus(NullLogger<FrameBus>.Instance, f => released.Add(f.FrameId));
        // One subscription per stream kind. A published frame is queued to both and stays held
        // until each one has released it.
        var encoder = bus.Subscribe(FrameStreamKind.Encoder);
        var ocr = bus.Subscribe(FrameStreamKind.Ocr);

        Assert.True(await bus.PublishAsync(new CapturedFrame { FrameId = 7, Width = 4, Height = 4 }));
        Assert.True(encoder.Reader.TryRead(out var a));
        Assert.True(ocr.Reader.TryRead(out var b));
        // Both readers get the same instance, so the hold count is shared across subscribers.
        Assert.Same(a, b);

        a.Release();
        // After one of two releases the OCR side still holds the frame, so nothing has been
        // released yet.
        Assert.Empty(released);
        b.Release();
        Assert.Equal([7UL], released);

        // A subscription disposed with a frame still queued releases it.
        Assert.True(await bus.PublishAsync(new CapturedFrame { FrameId = 8 }));
        // Neither subscriber read frame 8. Disposing both subscriptions drains their queues, and
        // the list shows that 8 is released exactly once.
        encoder.Dispose();
        ocr.Dispose();
        Assert.Equal([7UL, 8UL], released);

        // Nobody listening: the frame is released at once and the publish reports it.
        Assert.False(await bus.PublishAsync(new CapturedFrame { FrameId = 9 }));
        Assert.Equal([7UL, 8UL, 9UL], released);
    }

    [Fact]
    public async Task WavFileWriter_writes_a_header_the_salvage_reads_back()
    {
        var path = Path.Combine(Path.GetTempPath(), $"velveno-{Guid.NewGuid():N}_game.wav");
        try
        {
            using (var writer = new WavFileWriter(path, 48_000, 2, 16))
            {
                // Each write is 480 sample frames of 16-bit stereo at 4 bytes per frame, so 1920
                // bytes, and the two writes make 3840 data bytes.
                await writer.WriteAsync(new byte[4 * 480], CancellationToken.None);
                await writer.WriteAsync(new byte[4 * 480], CancellationToken.None);
            }

            // The file is read only after the using block ends, so the header is checked as the
            // writer leaves it once disposed.
            var bytes = await File.ReadAllBytesAsync(path);
            // A 44-byte header plus the 3840 data bytes.
            Assert.Equal(44 + 3840, bytes.Length);
            // The RIFF size at offset 4 counts everything after its own 8 bytes: the 36 remaining
            // header bytes plus the data.
            Assert.Equal(36u + 3840u, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(4)));
            // The data chunk size at offset 40 is the data length alone.
            Assert.Equal(3840u, BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(40)));
            var repaired = WavSidecarRepair.RepairHeader(path)!;
            // 3840 bytes divided by 4 bytes per stereo 16-bit frame gives 960 samples.
            // HeaderPatched is false because the sizes on disk were already right.
            Assert.Equal((960L, 48_000, false), (repaired.TotalSamples, repaired.SampleRate, repaired.HeaderPatched));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task GameProcessMonitor_reports_a_started_game_process_and_its_exit()
    {
        // The definition names "sleep.exe" while the started program is plain sleep. The monitor
        // still matches it, and GameKey reports the configured name.
        var game = new GameDefinition { GameName = "Test Game", ProcessName = "sleep.exe" };
        // With RespawnGrace at zero, an exit is reported on the first scan that no longer finds
        // the process, with no waiting period.
        using var monitor = new GameProcessMonitor([game], new ProcessMonitorOptions { RespawnGrace = TimeSpan.Zero },
            NullLogger<GameProcessMonitor>.Instance);
        var started = new List<TrackedGameProcess>();
        var exited = new List<TrackedGameProcess>();
        monitor.ProcessStarted += started.Add;
        monitor.ProcessExited += exited.Add;

        using var process = Process.Start("sleep", "30");
        // The monitor looks at processes only when Scan is called, so each step of this test
        // happens at a known point.
        monitor.Scan();
        var tracked = Assert.Single(started, p => p.ProcessId == process.Id);
        Assert.Equal("sleep.exe", tracked.GameKey);
        Assert.True(monitor.IsTracked("sleep.exe", process.Id));

        // A second scan of the same living process must not raise ProcessStarted again.
        monitor.Scan();
        Assert.Single(started, p => p.ProcessId == process.Id);

        process.Kill();
        // Waiting for the exit makes the next scan run after the process has ended.
        await process.WaitForExitAsync();
        monitor.Scan();
        Assert.Contains(exited, p => p.ProcessId == process.Id);
    }

    [Fact]
    public async Task EncoderProbe_picks_the_first_family_that_encodes_and_reports_a_tool_that_cannot_start()
    {
        var dir = Directory.CreateTempSubdirectory("velveno-probe-");
        try
        {
            // A stand-in encoder tool that only the AMF encoder runs on.
            var tool = Path.Combine(dir.FullName, "ffmpeg");
            // The script exits 0 only when its arguments contain h264_amf. Every other family's
            // probe fails, so AMF is the first family that encodes.
            await File.WriteAllTextAsync(tool, "#!/bin/sh\ncase \"$*\" in *h264_amf*) exit 0;; esac\nexit 1\n");
            File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var found = await Probe(tool).DetectBestEncoderAsync(CancellationToken.None);
            Assert.Equal((true, "amf", (EncoderToolStartFailure?)null), (found.IsAvailable, found.EncoderName, found.ToolStartFailure));
            // No AV1 probe's argument list contains h264_amf, so AV1 comes back unsupported.
            Assert.False((await Probe(tool).CheckAv1SupportAsync(CancellationToken.None)).IsSupported);

            var missing = await Probe(Path.Combine(dir.FullName, "missing")).DetectBestEncoderAsync(CancellationToken.None);
            Assert.False(missing.IsAvailable);
            // Starting a path that doesn't exist fails with native error 2 (file not found). The
            // result carries this as a tool start failure, not just as an unavailable encoder.
            Assert.Equal(2, missing.ToolStartFailure!.NativeErrorCode);
            Assert.False(missing.ToolStartFailure.Blocked);
        }
        finally
        {
            dir.Delete(recursive: true);
        }

        // Each probe takes the tool path and a timeout of 10,000 ms from options.
        static EncoderProbe Probe(string path) => new(NullLogger<EncoderProbe>.Instance,
            Options.Create(new MediaToolsOptions { FfmpegPath = path, ProbeTimeoutMs = 10_000 }));
    }
}
