using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Converts GPU surfaces to OCR-ready RGB32 buffers.
/// </summary>
public interface ISurfaceConverter : IDisposable
{
    /// <summary>
    /// Converts a D3D11 surface to an RGB32 OCR snapshot without a ROI set id.
    /// </summary>
    /// <param name="surface">The GPU surface from WGC pool</param>
    /// <param name="regions">ROI regions to extract</param>
    /// <param name="timestamp100ns">Frame timestamp in 100ns units</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>OCR snapshot with compact RGB32 data</returns>
    public ValueTask<OcrSnapshot> ConvertAsync(
        IDirect3DSurface surface,
        IReadOnlyList<OcrRegion> regions,
        long timestamp100ns,
        CancellationToken ct = default)
        => ConvertAsync(surface, null, regions, timestamp100ns, ct);

    /// <summary>
    /// Converts a D3D11 surface using a specific ROI set id.
    /// </summary>
    ValueTask<OcrSnapshot> ConvertAsync(
        IDirect3DSurface surface,
        string? roiSetId,
        IReadOnlyList<OcrRegion> regions,
        long timestamp100ns,
        CancellationToken ct = default);

    /// <summary>
    /// Batch converts multiple surfaces (performance optimization).
    /// </summary>
    ValueTask<IReadOnlyList<OcrSnapshot>> ConvertBatchAsync(
        IReadOnlyList<(IDirect3DSurface Surface, string? RoiSetId, IReadOnlyList<OcrRegion> Regions, long Timestamp100ns)> batch,
        CancellationToken ct = default);

    /// <summary>
    /// Extracts ROI tiles without running OCR (lazy OCR optimization).
    /// </summary>
    ValueTask<IReadOnlyList<RoiSnapshot>> ExtractRoisAsync(
        IDirect3DSurface surface,
        IReadOnlyList<OcrRegion> regions,
        string roiSetId,
        long timestamp100ns,
        CancellationToken ct = default);

    /// <summary>
    /// Recommended maximum concurrency for OCR operations (based on memory pressure).
    /// </summary>
    int RecommendedMaxConcurrency { get; }

    /// <summary>
    /// Gets performance metrics for monitoring.
    /// </summary>
    SurfaceConverterMetrics GetMetrics();

    /// <summary>
    /// Resets performance counters for new benchmark run.
    /// </summary>
    void ResetMetrics();
}

/// <summary>
/// Metadata about surface conversion.
/// </summary>
public sealed record SurfaceInfo(
    int SrcWidth,
    int SrcHeight,
    int SrcRowPitch,
    PixelFormat SrcFormat,
    int DstWidth,
    int DstHeight,
    int DstRowPitch,
    PixelFormat DstFormat,
    bool GpuCropped,
    bool Downscaled,
    string? RoiSetId,
    ColorSpace ColorSpace,
    ColorRange ColorRange);

/// <summary>
/// OCR-ready snapshot with compact RGB32 buffer.
/// </summary>
public sealed record OcrSnapshot : IDisposable
{
    public IMemoryOwner<byte> Data { get; }
    public int Width { get; }
    public int Height { get; }
    public int RowPitch { get; }
    public PixelFormat Format { get; }
    public long Timestamp100ns { get; }
    public SurfaceInfo SourceInfo { get; }

    public OcrSnapshot(
        IMemoryOwner<byte> data,
        int width,
        int height,
        int rowPitch,
        PixelFormat format,
        long timestamp100ns,
        SurfaceInfo sourceInfo)
    {
        // Only Data is checked for null. The other arguments are stored exactly as given.
        Data = data ?? throw new ArgumentNullException(nameof(data));
        Width = width;
        Height = height;
        RowPitch = rowPitch;
        Format = format;
        Timestamp100ns = timestamp100ns;
        SourceInfo = sourceInfo;
    }

    /// <summary>
    /// Gets a read-only span for the specified row (Arc compliance).
    /// </summary>
    public ReadOnlySpan<byte> GetRowSpan(int y)
    {
        // The bounds check covers only the row index. If RowPitch * Height is larger than the
        // buffer, Slice will throw instead.
        if (y < 0 || y >= Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y), $"Row {y} is out of bounds (0-{Height - 1})");
        }

        // Rows are RowPitch bytes apart, so row y starts at y * RowPitch. The slice includes any
        // padding at the end of the row.
        return Data.Memory.Span.Slice(y * RowPitch, RowPitch);
    }

    /// <summary>
    /// Gets the actual pixel data for a specific row (excluding padding).
    /// </summary>
    public ReadOnlySpan<byte> GetPixelRowSpan(int y)
    {
        if (y < 0 || y >= Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y), $"Row {y} is out of bounds (0-{Height - 1})");
        }

        // RowPitch can be larger than Width * bytesPerPixel. Slicing by the pixel width drops the
        // trailing padding, so readers see only real pixels. For example, width 100 in a 4-byte
        // format with pitch 512 gives 400 bytes per row.
        var bytesPerPixel = Format.BytesPerPixel();
        return Data.Memory.Span.Slice(y * RowPitch, Width * bytesPerPixel);
    }

    /// <summary>
    /// Converts a managed array to a snapshot (for testing/DOE).
    /// </summary>
    public static OcrSnapshot FromArray(
        byte[] data,
        int width,
        int height,
        int rowPitch,
        PixelFormat format,
        long timestamp100ns = 0,
        SurfaceInfo? sourceInfo = null)
    {
        // The array is wrapped without copying, so later changes to data show up in the snapshot.
        var owner = new ArrayMemoryOwner(data);
        // With no metadata given, source and destination are described as the same size and
        // format. The frame is marked as not cropped and not scaled, in full-range sRGB.
        sourceInfo ??= new SurfaceInfo(width, height, rowPitch, format, width, height, rowPitch, format, false, false, null, ColorSpace.sRGB, ColorRange.Full);
        return new OcrSnapshot(owner, width, height, rowPitch, format, timestamp100ns, sourceInfo);
    }

    /// <summary>
    /// Creates a snapshot from an IMemoryOwner (memory optimization).
    /// </summary>
    public static OcrSnapshot FromMemory(
        IMemoryOwner<byte> owner,
        int width,
        int height,
        int rowPitch,
        PixelFormat format,
        long timestamp100ns,
        SurfaceInfo sourceInfo)
    {
        // The snapshot takes ownership of owner, and disposing the snapshot disposes it.
        return new OcrSnapshot(owner, width, height, rowPitch, format, timestamp100ns, sourceInfo);
    }

    /// <summary>
    /// Disposing the snapshot also disposes Data. A pooled owner gives its buffer back here, so row
    /// spans taken earlier must not be used afterwards.
    /// </summary>
    public void Dispose()
    {
        Data.Dispose();
    }

    /// <summary>
    /// Array-based memory owner for testing/DOE.
    /// </summary>
    private sealed class ArrayMemoryOwner : IMemoryOwner<byte>
    {
        private readonly byte[] _array;

        public ArrayMemoryOwner(byte[] array)
        {
            _array = array;
        }

        public Memory<byte> Memory => _array;
        /// <summary>
        /// Dispose does nothing, so the caller still owns the array and may keep using it after the
        /// snapshot is disposed.
        /// </summary>
        public void Dispose() { /* No-op - array owned by caller */ }
    }
}
