// Stands in for the OCR side's GPU read-back (WgcSurfaceConverter, which copies D3D11 textures through staging
// textures): reads the BGRA bytes of the capture stand-in's CpuSurface into OCR snapshots, the whole frame or each
// region of interest, with the same region rules (regions re-projected per frame, those under 10 px skipped).
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.Agent.Linux;

public sealed class CpuSurfaceConverter : ISurfaceConverter
{
    private long _conversions;
    private long _bytes;
    private DateTimeOffset _since = DateTimeOffset.UtcNow;

    public int RecommendedMaxConcurrency => 2;

    public ValueTask<OcrSnapshot> ConvertAsync(IDirect3DSurface surface, string? roiSetId, IReadOnlyList<OcrRegion> regions,
        long timestamp100ns, CancellationToken ct = default)
    {
        var frame = Cpu(surface);
        return ValueTask.FromResult(Snapshot(frame, 0, 0, frame.Width, frame.Height, roiSetId, false, timestamp100ns));
    }

    public async ValueTask<IReadOnlyList<OcrSnapshot>> ConvertBatchAsync(
        IReadOnlyList<(IDirect3DSurface Surface, string? RoiSetId, IReadOnlyList<OcrRegion> Regions, long Timestamp100ns)> batch,
        CancellationToken ct = default)
    {
        var snapshots = new List<OcrSnapshot>(batch.Count);
        foreach (var item in batch)
        {
            ct.ThrowIfCancellationRequested();
            snapshots.Add(await ConvertAsync(item.Surface, item.RoiSetId, item.Regions, item.Timestamp100ns, ct));
        }
        return snapshots;
    }

    public ValueTask<IReadOnlyList<RoiSnapshot>> ExtractRoisAsync(IDirect3DSurface surface, IReadOnlyList<OcrRegion> regions,
        string roiSetId, long timestamp100ns, CancellationToken ct = default)
    {
        if (regions is null || regions.Count == 0) throw new ArgumentException("At least one region required", nameof(regions));
        var frame = Cpu(surface);
        var snapshots = new List<RoiSnapshot>(regions.Count);
        foreach (var region in regions)
        {
            var (x, y, w, h) = region.ToFramePixels(frame.Width, frame.Height);
            if (w < 10 || h < 10) continue;
            snapshots.Add(new RoiSnapshot(region, Snapshot(frame, x, y, w, h, roiSetId, true, timestamp100ns)));
        }
        return ValueTask.FromResult<IReadOnlyList<RoiSnapshot>>(snapshots);
    }

    public SurfaceConverterMetrics GetMetrics()
    {
        var seconds = Math.Max((DateTimeOffset.UtcNow - _since).TotalSeconds, 1e-3);
        var bytes = Interlocked.Read(ref _bytes);
        return new SurfaceConverterMetrics(Interlocked.Read(ref _conversions), 0, 0, 0, 0, bytes, bytes / seconds, 0, 0, 0, 0, _since);
    }

    public void ResetMetrics()
    {
        Interlocked.Exchange(ref _conversions, 0);
        Interlocked.Exchange(ref _bytes, 0);
        _since = DateTimeOffset.UtcNow;
    }

    public void Dispose()
    {
    }

    private static CpuSurface Cpu(IDirect3DSurface surface) => surface as CpuSurface
        ?? throw new NotSupportedException($"Only the capture stand-in's surfaces can be read here, not {surface?.GetType().Name ?? "null"}");

    private OcrSnapshot Snapshot(CpuSurface frame, int x, int y, int w, int h, string? roiSetId, bool cropped, long timestamp100ns)
    {
        var rowBytes = w * 4;
        var data = new byte[rowBytes * h];
        for (var row = 0; row < h; row++)
            Buffer.BlockCopy(frame.Bgra, ((y + row) * frame.Width + x) * 4, data, row * rowBytes, rowBytes);
        Interlocked.Increment(ref _conversions);
        Interlocked.Add(ref _bytes, data.Length);
        var info = new SurfaceInfo(frame.Width, frame.Height, frame.Width * 4, PixelFormat.BGRA8, w, h, rowBytes, PixelFormat.BGRA8,
            cropped, false, roiSetId, ColorSpace.sRGB, ColorRange.Full);
        return OcrSnapshot.FromArray(data, w, h, rowBytes, PixelFormat.BGRA8, timestamp100ns, info);
    }
}
