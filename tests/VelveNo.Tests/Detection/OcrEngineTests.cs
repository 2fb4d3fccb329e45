/*
 * Tests the OCR adapter on a synthetic frame: reading a region returns its text, a timed-out read
 * returns empty text, and the next read then waits out the backoff. They also check that disposing
 * the adapter while a timed-out read is still running does not crash the test host. Every test
 * builds its input with VictorySnapshot.
 */
using System.Buffers;
using Microsoft.Extensions.Logging.Abstractions;
using OpenCvSharp;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

namespace VelveNo.Tests.Detection;

public class OcrEngineTests
{
    [Fact]
    public async Task The_shipped_models_read_a_rendered_line_of_text_in_its_region()
    {
        using var snapshot = VictorySnapshot();
        using var adapter = new PaddleOcrAdapter(NullLogger<PaddleOcrAdapter>.Instance);

        var result = await adapter.DetectAsync(snapshot, [new OcrRegion("result_banner", 0.2f, 0.35f, 0.6f, 0.3f)]);

        Assert.Null(result.Error);
        Assert.Equal("VICTORY", result.RegionResults["result_banner"].Text.ToUpperInvariant());
    }

    [Fact]
    public async Task A_region_read_that_times_out_makes_the_next_read_wait_out_the_backoff()
    {
        using var snapshot = VictorySnapshot();
        using var adapter = new PaddleOcrAdapter(NullLogger<PaddleOcrAdapter>.Instance,
            PaddleOcrOptions.Default with { DetectionTimeout = TimeSpan.FromMilliseconds(1), InitialBackoffMs = 60_000, MaxBackoffMs = 60_000 });
        OcrRegion[] regions = [new OcrRegion("result_banner", 0.2f, 0.35f, 0.6f, 0.3f)];

        var timedOut = await adapter.DetectAsync(snapshot, regions);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));

        Assert.Equal("", timedOut.RegionResults["result_banner"].Text);
        // The token cancels after 1 s, long before the 60 s backoff ends, so this call can only
        // end by being cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => adapter.DetectAsync(snapshot, regions, cts.Token));
    }

    [Fact]
    public async Task A_region_read_that_times_out_keeps_its_image_and_engine_until_it_ends()
    {
        using var snapshot = VictorySnapshot();
        // There is no using here because the adapter is disposed by hand straight after the
        // timed-out read.
        var adapter = new PaddleOcrAdapter(NullLogger<PaddleOcrAdapter>.Instance,
            PaddleOcrOptions.Default with { DetectionTimeout = TimeSpan.FromMilliseconds(1) });

        var timedOut = await adapter.DetectAsync(snapshot, [new OcrRegion("result_banner", 0.2f, 0.35f, 0.6f, 0.3f)]);
        adapter.Dispose();
        // The read goes on after the timeout; freeing its image or engine under it crashes the test host.
        await Task.Delay(TimeSpan.FromSeconds(2));

        Assert.Equal("", timedOut.RegionResults["result_banner"].Text);
    }

    private static OcrSnapshot VictorySnapshot()
    {
        // This draws black text on a white 640x360 four-channel frame, which gives the OCR a known
        // answer.
        using var frame = new Mat(360, 640, MatType.CV_8UC4, new Scalar(255, 255, 255, 255));
        Cv2.PutText(frame, "VICTORY", new Point(190, 200), HersheyFonts.HersheySimplex, 2.0, new Scalar(0, 0, 0, 255), 4);
        // 640 * 360 * 4 = 921,600 bytes, taken as one unpadded block with a stride of 640 * 4.
        var bytes = new byte[frame.Rows * frame.Cols * 4];
        System.Runtime.InteropServices.Marshal.Copy(frame.Data, bytes, 0, bytes.Length);
        // The rented block may be larger than requested, so the snapshot's width, height and
        // stride mark the valid bytes.
        var owner = MemoryPool<byte>.Shared.Rent(bytes.Length);
        bytes.CopyTo(owner.Memory);
        var info = new SurfaceInfo(640, 360, 640 * 4, PixelFormat.BGRA8, 640, 360, 640 * 4, PixelFormat.BGRA8,
            false, false, null, ColorSpace.sRGB, ColorRange.Full);
        return new OcrSnapshot(owner, 640, 360, 640 * 4, PixelFormat.BGRA8, 0, info);
    }
}
