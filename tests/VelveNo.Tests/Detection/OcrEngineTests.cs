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
        // A white 640×360 BGRA frame; a freshly made Mat has no row padding, so its stride is
        // exactly 640 × 4 bytes, as passed below.
        using var frame = new Mat(360, 640, MatType.CV_8UC4, new Scalar(255, 255, 255, 255));
        Cv2.PutText(frame, "VICTORY", new Point(190, 200), HersheyFonts.HersheySimplex, 2.0, new Scalar(0, 0, 0, 255), 4);
        var bytes = new byte[frame.Rows * frame.Cols * 4];
        System.Runtime.InteropServices.Marshal.Copy(frame.Data, bytes, 0, bytes.Length);
        // The pool may hand back more memory than asked for; the snapshot is given its own width,
        // height and stride, so it reads only the frame.
        var owner = MemoryPool<byte>.Shared.Rent(bytes.Length);
        bytes.CopyTo(owner.Memory);
        var info = new SurfaceInfo(640, 360, 640 * 4, PixelFormat.BGRA8, 640, 360, 640 * 4, PixelFormat.BGRA8,
            false, false, null, ColorSpace.sRGB, ColorRange.Full);
        using var snapshot = new OcrSnapshot(owner, 640, 360, 640 * 4, PixelFormat.BGRA8, 0, info);
        using var adapter = new PaddleOcrAdapter(NullLogger<PaddleOcrAdapter>.Instance);

        var result = await adapter.DetectAsync(snapshot, [new OcrRegion("result_banner", 0.2f, 0.35f, 0.6f, 0.3f)]);

        Assert.Null(result.Error);
        // Upper-casing accepts the text in whatever case the models return it.
        Assert.Equal("VICTORY", result.RegionResults["result_banner"].Text.ToUpperInvariant());
    }
}
