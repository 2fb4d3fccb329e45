/*
 * Copies BGRA8 frames from Windows Graphics Capture Direct3D surfaces out of GPU memory into
 * pooled CPU byte buffers wrapped as OCR snapshots. Two paths exist. The whole-frame path copies
 * through one staging texture that is reused while the frame size stays the same. The region path
 * queues one sub-rectangle copy per region into cached per-region staging textures, waits once for
 * the GPU, then maps and reads each texture. Both paths run under one lock that guards the
 * borrowed device and context, the staging textures and the event query. The device is re-fetched
 * from the provider whenever its instance changes, and device-loss errors drop all GPU resources
 * so the next call reinitializes.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Interop;
using System;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using Vortice.DXGI;
using BindFlags = Vortice.Direct3D11.BindFlags;
using DeviceCreationFlags = Vortice.Direct3D11.DeviceCreationFlags;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// GPU-optimized converter from Windows Graphics Capture surface to OCR snapshot
/// </summary>
public sealed class WgcSurfaceConverter : ISurfaceConverter, IDisposable
{
    private readonly ILogger<WgcSurfaceConverter> _logger;
    private readonly IOptions<SurfaceConverterOptions> _options;
    private readonly ID3D11DeviceProvider _deviceProvider;
    /// <summary>
    /// Borrowed from the provider and never disposed here. On each call it is compared by reference
    /// with the provider's current device, so a replaced device triggers reinitialization.
    /// </summary>
    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    /// <summary>
    /// Whole-frame staging texture, kept while frames keep the size recorded in _lastWidth and
    /// _lastHeight. A size change disposes it and creates a new one.
    /// </summary>
    private ID3D11Texture2D? _stagingTexture;
    private int _lastWidth;
    private int _lastHeight;
    /// <summary>
    /// Buffers rented here are handed out inside PooledOwner, which returns them to this pool when
    /// disposed.
    /// </summary>
    private readonly ArrayPool<byte> _memoryPool = ArrayPool<byte>.Shared;
    /// <summary>
    /// Guards every use of the immediate context, the staging textures and the query, because a
    /// D3D11 immediate context must not be used from two threads at once. Both conversion paths and
    /// Dispose take it.
    /// </summary>
    private readonly object _lock = new();
    private bool _disposed;

    // Per-region staging textures reused across frames (sized per width/height);
    // cleared when the device context changes. Bounded so a flaky source can't
    // accumulate GPU memory.
    private readonly Dictionary<(string RegionId, int Width, int Height), ID3D11Texture2D> _roiStaging = new();
    /// <summary>
    /// Example: with 120 entries cached and a call bringing 10 regions, 130 exceeds this bound, so
    /// the whole cache is disposed before that call queues any copy.
    /// </summary>
    private const int MaxCachedRoiStaging = 128;
    /// <summary>
    /// Event query reused by WaitForCopies. It is created lazily on the current device and released
    /// together with the region cache when the device changes or is lost.
    /// </summary>
    private ID3D11Query? _readyQuery;

    /// <summary>Upper bound on the wait for background copies to finish.</summary>
    internal TimeSpan ReadbackTimeout { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Running count of timed-out waits, used only to thin the warning log. It is incremented with
    /// Interlocked.
    /// </summary>
    private long _readbackTimeouts;

    /// <summary>
    /// Last wide frame size that was logged, so the informational message appears once per distinct
    /// size rather than on every frame.
    /// </summary>
    private (int Width, int Height) _wideFrameLogged;

    // Limits
    private const int MaxWidth = 7680;
    /// <summary>
    /// Together with MaxWidth, frames outside 1..7680 wide or 1..4320 high are rejected by both
    /// paths before any staging texture is created.
    /// </summary>
    private const int MaxHeight = 4320;
    private const int MaxBufferSize = MaxWidth * MaxHeight * 4;

    /// <summary>
    /// Initializes a new instance of WgcSurfaceConverter with device provider
    /// </summary>
    public WgcSurfaceConverter(
        ILogger<WgcSurfaceConverter> logger,
        IOptions<SurfaceConverterOptions> options,
        ID3D11DeviceProvider deviceProvider)
    {
        _logger = logger;
        _options = options;
        _deviceProvider = deviceProvider;
        
        // The provider's hash code is logged so these entries can be matched with the ones
        // InitializeDevice writes later for the same provider instance.
        _logger.LogDebug("WgcSurfaceConverter created with device provider instance: {DeviceProviderId}, Device valid: {IsValid}", 
            deviceProvider.GetHashCode(), deviceProvider.IsValid);
    }

    /// <inheritdoc />
    public ValueTask<OcrSnapshot> ConvertAsync(
        global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface, 
        string roiSetId, 
        IReadOnlyList<OcrRegion> regions, 
        long timestamp100ns, 
        CancellationToken ct = default)
    {
        if (surface == null) throw new ArgumentNullException(nameof(surface));
        if (_disposed) throw new ObjectDisposedException(nameof(WgcSurfaceConverter));
        
        // The conversion runs synchronously on the caller's thread and can block for up to
        // ReadbackTimeout while the GPU copy finishes. The ValueTask only wraps the finished
        // result.
        return new ValueTask<OcrSnapshot>(
            ConvertToSnapshot(surface, roiSetId, regions, timestamp100ns));
    }

    /// <inheritdoc />
    public ValueTask<IReadOnlyList<OcrSnapshot>> ConvertBatchAsync(
        IReadOnlyList<(global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface Surface, string RoiSetId, IReadOnlyList<OcrRegion> Regions, long Timestamp100ns)> batch, 
        CancellationToken ct = default)
    {
        // Items are converted one after another, each taking the lock in turn. Cancellation is
        // checked before every item, so a request stops the batch between frames, not during a
        // copy.
        var snapshots = new List<OcrSnapshot>(batch.Count);
        foreach (var item in batch)
        {
            ct.ThrowIfCancellationRequested();
            var snapshot = ConvertToSnapshot(item.Surface, item.RoiSetId, item.Regions, item.Timestamp100ns);
            snapshots.Add(snapshot);
        }
        return new ValueTask<IReadOnlyList<OcrSnapshot>>(snapshots);
    }

    /// <inheritdoc />
    public int RecommendedMaxConcurrency => 2;

    /// <summary>
    /// Region path. Arguments are validated on the caller's thread, and a null or empty region list
    /// is rejected here rather than yielding an empty result. The blocking GPU work then moves to
    /// the thread pool.
    /// </summary>
    public async ValueTask<IReadOnlyList<RoiSnapshot>> ExtractRoisAsync(
    global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface, 
    IReadOnlyList<OcrRegion> regions,
    string roiSetId,
    long timestamp100ns,
    CancellationToken ct = default)
    {
        if (surface == null) throw new ArgumentNullException(nameof(surface));
        if (regions == null || regions.Count == 0) throw new ArgumentException("At least one region required", nameof(regions));
        if (_disposed) throw new ObjectDisposedException(nameof(WgcSurfaceConverter));

        // The token only prevents the work from starting if it is already cancelled. Once
        // ExtractRoisGpu runs, it completes or throws regardless.
        return await Task.Run(() => ExtractRoisGpu(surface, regions, roiSetId, timestamp100ns), ct);
    }

    /// <summary>
    /// Works in two phases under the lock: every region's copy is queued first, then one wait
    /// covers all of them before each staging texture is mapped and read. Returns an empty list
    /// when every region is too small or the GPU wait times out.
    /// </summary>
    private unsafe IReadOnlyList<RoiSnapshot> ExtractRoisGpu(
        global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface, 
        IReadOnlyList<OcrRegion> regions,
        string roiSetId,
        long timestamp100ns)
    {
        lock (_lock)
        {
            try
            {
                // May reinitialize the device first (see GetTextureFromSurface). The texture
                // wrapper is disposed when this block exits.
                using var texture = GetTextureFromSurface(surface);
                
                if (texture == null)
                    throw new InvalidOperationException("Failed to get ID3D11Texture2D from surface");

                // Validate texture
                var description = texture.Description;
                // Staging textures are created as B8G8R8A8 and the byte copy assumes 4 bytes per
                // pixel, so any other format is refused.
                if (description.Format != Format.B8G8R8A8_UNorm)
                {
                    throw new NotSupportedException($"Unsupported pixel format: {description.Format}. Only BGRA8 is supported.");
                }

                var frameWidth = (int)description.Width;
                var frameHeight = (int)description.Height;

                if (frameWidth <= 0 || frameWidth > MaxWidth || frameHeight <= 0 || frameHeight > MaxHeight)
                {
                    throw new ArgumentOutOfRangeException($"Invalid dimensions: {frameWidth}x{frameHeight}");
                }

                // Only logs; nothing else in this method changes for wide frames. A run of frames
                // at one size logs once, and a switch to another size logs again.
                if (WideFrameRegions.IsWide(frameWidth, frameHeight))
                {
                    var seen = _wideFrameLogged;
                    if (seen.Width != frameWidth || seen.Height != frameHeight)
                    {
                        _wideFrameLogged = (frameWidth, frameHeight);
                        _logger.LogInformation(
                            "[ocr] Frames are {Width}x{Height}, wider than 16:9: reading the game's text inside the centered 16:9 area",
                            frameWidth, frameHeight);
                    }
                }

                // Phase 1: queue every region's copy into its own staging texture
                // back to back, with no per-region readback stall in between.
                var pending = new List<(OcrRegion Region, ID3D11Texture2D Staging, int X, int Y, int Width, int Height)>(regions.Count);
                // The cache is trimmed here, before any copy is queued, so no texture used by this
                // call is disposed while it is pending.
                if (_roiStaging.Count + regions.Count > MaxCachedRoiStaging)
                {
                    // Runs before the copy loop, so no texture this call queues a copy into can be
                    // among those disposed.
                    foreach (var staged in _roiStaging.Values)
                        staged.Dispose();
                    _roiStaging.Clear();
                }
                foreach (var region in regions)
                {
                    // Maps the region onto pixel offsets and a size within this frame, so the same
                    // region gives different rectangles at different resolutions.
                    var (x, y, width, height) = region.ToFramePixels(frameWidth, frameHeight);

                    // Regions under 10 pixels on either side are skipped rather than failing the
                    // call. For example, an 8x40 result is dropped and logged at debug level.
                    if (width < 10 || height < 10)
                    {
                        _logger.LogDebug("Skipping tiny region {RegionId} ({Width}x{Height})", region.Id, width, height);
                        continue;
                    }

                    // The same region id at a new size gets a new entry. The older texture stays
                    // cached until the next trim.
                    var staging = RoiStagingFor(region.Id, width, height);
                    // D3D11 boxes include left/top and exclude right/bottom. A region at x=100
                    // with width 200 copies columns 100 through 299.
                    var box = new Vortice.Mathematics.Box(x, y, 0, x + width, y + height, 1);
                    // This only queues the copy into the staging texture's top-left corner.
                    // Nothing has executed on the GPU until WaitForCopies flushes and waits.
                    _context!.CopySubresourceRegion(staging, 0, 0, 0, 0, texture, 0, box);
                    pending.Add((region, staging, x, y, width, height));
                }

                // Every region was too small, so there is nothing to wait for or read.
                if (pending.Count == 0)
                    return Array.Empty<RoiSnapshot>();

                // The copies must have executed before the mapped reads below.
                if (!WaitForCopies())
                    return Array.Empty<RoiSnapshot>();

                // Phase 2: read back each finished staging texture.
                var snapshots = new List<RoiSnapshot>(pending.Count);
                foreach (var item in pending)
                {
                    var (region, staging, x, y, width, height) = item;

                    // Map sits outside the try, so Unmap runs only after a successful Map. A
                    // device-loss error here exits through the filtered catch below.
                    var mapped = _context!.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                    try
                    {
                        // Direct copy from mapped memory to owned buffer
                        var rowBytes = width * 4;
                        // Example: a 300x50 region gives rowBytes 1200 and a bufferSize of 60000.
                        var bufferSize = rowBytes * height;
                        // Rent can return a longer array; the owner below exposes only bufferSize
                        // bytes.
                        var pooled = _memoryPool.Rent(bufferSize);

                        var src = (byte*)mapped.DataPointer;
                        var dstRowPitch = mapped.RowPitch;

                        fixed (byte* dstPtr = pooled)
                        {
                            // Source rows start every RowPitch bytes, which can exceed rowBytes
                            // because of padding. Copying row by row packs the output at exactly
                            // rowBytes per row.
                            for (int y1 = 0; y1 < height; y1++)
                            {
                                var srcRow = src + y1 * dstRowPitch;
                                var dstRow = dstPtr + y1 * rowBytes;
                                Buffer.MemoryCopy(srcRow, dstRow, rowBytes, rowBytes);
                            }
                        }

                        // From here the buffer belongs to the owner, and disposing it returns the
                        // array to the pool.
                        var owner = new PooledOwner(pooled, bufferSize, _memoryPool);

                        // GpuCropped marks that the crop happened on the GPU. SrcRowPitch is 0
                        // here, whereas the whole-frame path records the mapped pitch.
                        var surfaceInfo = new SurfaceInfo(
                            SrcWidth: frameWidth,
                            SrcHeight: frameHeight,
                            SrcRowPitch: 0,
                            SrcFormat: PixelFormat.BGRA8,
                            DstWidth: width,
                            DstHeight: height,
                            DstRowPitch: rowBytes,
                            DstFormat: PixelFormat.BGRA8,
                            GpuCropped: true,
                            Downscaled: false,
                            RoiSetId: roiSetId,
                            ColorSpace: ColorSpace.sRGB,
                            ColorRange: ColorRange.Full);

                        // The row pitch equals rowBytes, matching the packed copy above.
                        var snapshot = new OcrSnapshot(
                            data: owner,
                            width: width,
                            height: height,
                            rowPitch: width * 4,
                            format: PixelFormat.BGRA8,
                            timestamp100ns: timestamp100ns,
                            sourceInfo: surfaceInfo);

                        snapshots.Add(new RoiSnapshot(region, snapshot));

                        _logger.LogTrace("Extracted ROI {RegionId} ({Width}x{Height}) from ({X},{Y})",
                            region.Id, width, height, x, y);
                    }
                    finally
                    {
                        // Each texture is unmapped before the next one is mapped, even when
                        // building its snapshot throws.
                        _context!.Unmap(staging, 0);
                    }
                }

                return snapshots;
            }
            catch (SharpGen.Runtime.SharpGenException dx) when (dx.HResult == unchecked((int)0x887A0005) || dx.HResult == unchecked((int)0x887A0006) || dx.HResult == unchecked((int)0x887A0007))
            {
                // The filter above matches three HRESULTs the code treats as device loss. The
                // handler drops the staging textures and query and nulls the borrowed device and
                // context, so the next call's GetTextureFromSurface fetches fresh ones from the
                // provider.
                _logger.LogError(dx, "GPU device lost during ROI extraction");
                _stagingTexture?.Dispose();
                _stagingTexture = null;
                ReleaseReadbackResources();
                _device = null;
                _context = null;
                throw new InvalidOperationException("GPU device lost. Frame will be dropped.", dx);
            }
            catch (Exception ex)
            {
                // Other failures are logged and rethrown unchanged, and the GPU state is kept.
                _logger.LogError(ex, "Failed to extract ROIs from surface");
                throw;
            }
        }
    }

    /// <inheritdoc />
    public SurfaceConverterMetrics GetMetrics()
    {
        // Returns a new record of zero counters stamped with the current time; nothing in this
        // class accumulates these values.
        return new SurfaceConverterMetrics(
            TotalConversions: 0,
            FailedConversions: 0,
            AverageConversionMs: 0.0,
            P95ConversionMs: 0.0,
            MaxConversionMs: 0.0,
            BytesTransferred: 0,
            BytesPerSecond: 0.0,
            GpuTimeMs: 0.0,
            CpuTimeMs: 0.0,
            MemoryPoolHits: 0,
            MemoryPoolMisses: 0,
            LastReset: DateTimeOffset.UtcNow
        );
    }

    /// <inheritdoc />
    public void ResetMetrics()
    {
    }

    /// <summary>
    /// Gives a rented array to a snapshot as an IMemoryOwner, limited to the bytes actually
    /// written.
    /// </summary>
    private sealed class PooledOwner : IMemoryOwner<byte>
    {
        private byte[]? _buffer;
        private readonly int _length;
        private readonly ArrayPool<byte> _pool;

        public PooledOwner(byte[] buffer, int length, ArrayPool<byte> pool)
        {
            _buffer = buffer;
            _length = length;
            _pool = pool;
        }

        /// <summary>
        /// Rented arrays can be longer than requested, so the view is cut to _length. After Dispose
        /// the view is empty.
        /// </summary>
        public Memory<byte> Memory => _buffer != null ? new Memory<byte>(_buffer, 0, _length) : Memory<byte>.Empty;

        public void Dispose()
        {
            // The exchange makes the array go back to the pool once, even if Dispose is called
            // twice or from two threads.
            var buffer = Interlocked.Exchange(ref _buffer, null);
            if (buffer != null)
            {
                _pool.Return(buffer);
            }
        }
    }

    /// <summary>
    /// Whole-frame path. Copies the entire surface through the shared staging texture and waits for
    /// the GPU before mapping. Unlike the region path, a timed-out wait throws TimeoutException.
    /// </summary>
    private unsafe VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports.OcrSnapshot ConvertToSnapshot(
        global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface, 
        string roiSetId, 
        IReadOnlyList<OcrRegion>? regions,
        long timestamp100ns)
    {
        lock (_lock)
        {
            try
            {
                // Reinitializing here can dispose and null _stagingTexture, so the size check
                // below must come after this call.
                using var texture = GetTextureFromSurface(surface);
                
                if (texture == null)
                    throw new InvalidOperationException("Failed to get ID3D11Texture2D from surface");

                // Validate texture
                var description = texture.Description;
                if (description.Format != Format.B8G8R8A8_UNorm)
                {
                    throw new NotSupportedException($"Unsupported pixel format: {description.Format}. Only BGRA8 is supported.");
                }

                var width = (int)description.Width;
                var height = (int)description.Height;

                if (width <= 0 || width > MaxWidth || height <= 0 || height > MaxHeight)
                {
                    throw new ArgumentOutOfRangeException($"Invalid dimensions: {width}x{height}");
                }

                var rowBytes = width * 4;
                // Example: a 1920x1080 frame gives rowBytes 7680 and a bufferSize of 8294400. The
                // largest allowed frame, 7680x4320, needs 132710400 bytes.
                var bufferSize = rowBytes * height;

                // Create or reuse staging texture
                if (_stagingTexture == null || _lastWidth != width || _lastHeight != height)
                {
                    // The old texture is disposed before the new one is created, so at most one
                    // whole-frame staging texture exists at a time.
                    _stagingTexture?.Dispose();
                    _stagingTexture = CreateStagingTexture(width, height);
                    _lastWidth = width;
                    _lastHeight = height;
                }

                // Copy texture to staging
                _context!.CopyResource(_stagingTexture, texture);
                // CopyResource needs source and destination with equal size and format, which the
                // size check and CreateStagingTexture's BGRA8 format provide. The wait ensures the
                // copy has executed before Map reads it.
                if (!WaitForCopies())
                    throw new TimeoutException($"The GPU did not finish the frame copy within {ReadbackTimeout.TotalSeconds:F0} s");

                // Map staging texture for reading
                _logger.LogTrace("Mapping staging texture for reading. Device: {DeviceId}, Context: {ContextId}, Texture: {TextureId}", 
                    _device?.GetHashCode(), _context?.GetHashCode(), _stagingTexture?.GetHashCode());
                // A device-loss error from Map lands in the filtered catch below.
                var mapped = _context.Map(_stagingTexture, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    // Direct copy from mapped memory to owned buffer
                    var pooled = _memoryPool.Rent(bufferSize);

                    // Rows are read at the mapped RowPitch and written at rowBytes. For example,
                    // if a 1000-pixel frame had a RowPitch of 4096, each 4000-byte row would be
                    // read from a 4096-byte stride.
                    var src = (byte*)mapped.DataPointer;
                    var dstRowPitch = mapped.RowPitch;

                    fixed (byte* dstPtr = pooled)
                    {
                        for (int y = 0; y < height; y++)
                        {
                            var srcRow = src + y * dstRowPitch;
                            var dstRow = dstPtr + y * rowBytes;
                            Buffer.MemoryCopy(srcRow, dstRow, rowBytes, rowBytes);
                        }
                    }

                    var owner = new PooledOwner(pooled, bufferSize, _memoryPool);

                    // Records the real mapped row pitch as the source pitch and marks the frame as
                    // not cropped.
                    var surfaceInfo = new SurfaceInfo(
                        SrcWidth: width,
                        SrcHeight: height,
                        SrcRowPitch: (int)mapped.RowPitch,
                        SrcFormat: PixelFormat.BGRA8,
                        DstWidth: width,
                        DstHeight: height,
                        DstRowPitch: rowBytes,
                        DstFormat: PixelFormat.BGRA8,
                        GpuCropped: false,
                        Downscaled: false,
                        RoiSetId: roiSetId,
                        ColorSpace: ColorSpace.sRGB,
                        ColorRange: ColorRange.Full);

                    return new OcrSnapshot(
                            data: owner,
                            width: width,
                            height: height,
                            rowPitch: rowBytes,
                            format: PixelFormat.BGRA8,
                            timestamp100ns: timestamp100ns,
                            sourceInfo: surfaceInfo);
                }
                finally
                {
                    // Runs after the pixels are copied into the pooled buffer, so the snapshot no
                    // longer depends on the mapping.
                    _context.Unmap(_stagingTexture, 0);
                }
            }
            catch (SharpGen.Runtime.SharpGenException dx) when (dx.HResult == unchecked((int)0x887A0005) || dx.HResult == unchecked((int)0x887A0006) || dx.HResult == unchecked((int)0x887A0007))
            {
                // Logs the provider state and device first, then clears resources the same way as
                // the region path.
                _logger.LogError(dx, "GPU device lost. Provider valid: {IsValid}, Device: {DeviceId}", 
                    _deviceProvider.IsValid, _device?.GetHashCode());
                try
                {
                    if (_device != null)
                    {
                        // Reading the removal reason can itself fail on a lost device, so any
                        // error from it is ignored.
                        var reason = _device.DeviceRemovedReason;
                        _logger.LogError("Device removal reason: 0x{Reason:X8}", reason.Code);
                    }
                }
                catch { }
                
                _stagingTexture?.Dispose();
                _stagingTexture = null;
                // Together with the null texture, zeroing the remembered size forces a fresh
                // staging texture on whichever device is obtained next.
                _lastWidth = 0;
                _lastHeight = 0;
                ReleaseReadbackResources();
                _device = null;
                _context = null;
                throw new InvalidOperationException("GPU device lost. Frame will be dropped.", dx);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to convert surface to snapshot");
                throw;
            }
        }
    }

    /// <summary>
    /// Brings the device state in line with the provider before the interop helper extracts the
    /// D3D11 texture from the WinRT surface. The caller disposes the returned texture.
    /// </summary>
    private ID3D11Texture2D GetTextureFromSurface(global::Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface)
    {
        // Re-initialize when there is no device yet or the provider's device has changed
        if (_device == null || _context == null || _device != _deviceProvider.D3D11Device)
        {
            // Example: if the provider recreated its device after a loss, the reference comparison
            // fails, and every texture made on the old device is released before the new one is
            // adopted.
            InitializeDevice();
        }

        return SurfaceInteropHelper.GetD3D11TextureFromDirect3DSurface(surface);
    }

    /// <summary>
    /// Initializes the D3D11 device using the provided device provider
    /// </summary>
    private void InitializeDevice()
    {
        _logger.LogDebug("InitializeDevice: Getting device from provider {ProviderId}, IsValid: {IsValid}", 
            _deviceProvider.GetHashCode(), _deviceProvider.IsValid);

        // Dispose existing resources if any
        if (_device != null)
        {
            // Resources created on the previous device cannot be used with a new one, so they are
            // released before switching. After a device loss, _device is already null and the
            // catch blocks have done this cleanup.
            _stagingTexture?.Dispose();
            _stagingTexture = null;
            _lastWidth = 0;
            _lastHeight = 0;
            ReleaseReadbackResources();
        }

        // Only references are taken and the provider keeps ownership, which is why Dispose never
        // releases them.
        _device = _deviceProvider.D3D11Device;       // Get device from provider
        _context = _deviceProvider.ImmediateContext; // Get context from provider

        // A null from the provider leaves the fields null, so the next call tries again.
        if (_device == null || _context == null)
        {
            _logger.LogError("Failed to get D3D11 device/context from provider. Device: {DeviceNull}, Context: {ContextNull}", 
                _device == null, _context == null);
            throw new InvalidOperationException("Failed to get D3D11 device/context from provider");
        }

        _logger.LogInformation("Successfully initialized D3D11 device {DeviceId} and context {ContextId} from provider {ProviderId}", 
            _device.GetHashCode(), _context.GetHashCode(), _deviceProvider.GetHashCode());
    }

    /// <summary>
    /// Waits until the GPU has executed every command queued on the immediate
    /// context up to this point. Returns false when the GPU is still busy after
    /// <see cref="ReadbackTimeout"/>.
    /// </summary>
    private bool WaitForCopies()
    {
        // Created on first use, or again after ReleaseReadbackResources, on the current device.
        _readyQuery ??= _device!.CreateQuery(new QueryDescription(QueryType.Event));

        // Ending an event query marks a point in the command stream after every copy queued so
        // far. Flush submits those commands so the GPU can reach that point while this thread
        // polls.
        _context!.End(_readyQuery);
        _context.Flush();

        var stopwatch = Stopwatch.StartNew();
        int spins = 0;
        while (true)
        {
            // DoNotFlush avoids a flush on every poll, since the Flush above already submitted the
            // work.
            var result = _context.GetData(_readyQuery, IntPtr.Zero, 0, AsyncGetDataFlags.DoNotFlush);
            // Ok means the GPU has passed the event. A not-yet-ready result is a success code and
            // falls through to the timeout check.
            if (result == SharpGen.Runtime.Result.Ok)
                return true;
            // Failure codes throw here, so a device lost during the wait reaches the callers'
            // device-loss catch.
            result.CheckError();

            if (stopwatch.Elapsed > ReadbackTimeout)
            {
                var count = Interlocked.Increment(ref _readbackTimeouts);
                // Example: timeouts number 1, 50, 100 and so on are logged, and the rest stay
                // silent.
                if (count == 1 || count % 50 == 0)
                {
                    _logger.LogWarning(
                        "OCR readback skipped: the GPU did not finish the region copies within {TimeoutMs} ms ({Count} so far)",
                        ReadbackTimeout.TotalMilliseconds, count);
                }
                // The region path turns false into an empty result; the whole-frame path turns it
                // into TimeoutException.
                return false;
            }

            // Yield the timeslice a few times before falling back to 1 ms sleeps.
            if (spins < 8)
            {
                // The first 8 polls only yield, which keeps latency low for short copies. Later
                // polls sleep 1 ms each so a slow GPU does not keep a core busy for the whole
                // ReadbackTimeout.
                Thread.Yield();
            }
            else
            {
                Thread.Sleep(1);
            }
            spins++;
        }
    }

    /// <summary>
    /// Returns a cached per-region staging texture, creating one on first use.
    /// The caller clears the cache before a call that would exceed <see cref="MaxCachedRoiStaging"/> textures.
    /// </summary>
    private ID3D11Texture2D RoiStagingFor(string regionId, int width, int height)
    {
        // The size is part of the key because each texture is sized exactly to its region, so Map
        // yields exactly width by height pixels starting at the origin.
        var key = (regionId, width, height);
        if (_roiStaging.TryGetValue(key, out var existing))
            return existing;

        // Key includes the region id and size, so a source whose regions keep changing size would
        // add entries without end; the extraction clears the whole cache before queuing copies
        // when the set would pass 128, so textures queued in the current call stay alive.
        var created = CreateStagingTexture(width, height);
        _roiStaging[key] = created;
        return created;
    }

    private void ReleaseReadbackResources()
    {
        // Called on device change, device loss and Dispose. Every cached region texture and the
        // query are bound to the device they were made on, so all are released together.
        foreach (var texture in _roiStaging.Values)
            texture.Dispose();
        _roiStaging.Clear();

        _readyQuery?.Dispose();
        _readyQuery = null;
    }

    private ID3D11Texture2D CreateStagingTexture(int width, int height)
    {
        // Staging usage with Read CPU access and no bind flags makes the texture a copy target the
        // CPU can map. It has a single mip level and no multisampling, matching a plain captured
        // frame.
        var desc = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new global::Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = (BindFlags)0,
            CPUAccessFlags = global::Vortice.Direct3D11.CpuAccessFlags.Read,
            MiscFlags = (global::Vortice.Direct3D11.ResourceOptionFlags)0
        };

        // Uses the current device, so InitializeDevice must already have run; both paths ensure
        // this through GetTextureFromSurface.
        return _device!.CreateTexture2D(ref desc);
    }

    /// <summary>
    /// Disposes resources
    /// </summary>
    public void Dispose()
    {
        // Unlocked check for a quick exit. It is repeated inside the lock so that two concurrent
        // calls release resources only once.
        if (_disposed) return;
        
        lock (_lock)
        {
            if (_disposed) return;
            
            _stagingTexture?.Dispose();
            _stagingTexture = null;
            ReleaseReadbackResources();
            
            // Don't dispose device/context - they're owned by provider
            _device = null;
            _context = null;
            
            _disposed = true;
        }
        GC.SuppressFinalize(this);
    }
}
