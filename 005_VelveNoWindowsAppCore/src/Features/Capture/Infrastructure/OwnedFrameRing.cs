using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Interop;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// A small ring of USER-OWNED D3D11 textures a capture provider copies each
/// acquired frame into, so the encoders never render straight from the
/// shared, loaned capture surface.
///
/// Slot leases cross threads and releases can land after the ring is disposed,
/// so each slot carries a lock-free leased flag:
///   FREE (0)    - available to the capture thread's copy
///   LEASED (1)  - a CapturedFrame (or a test) owns the slot
///   dead (2)    - disposed while leased; the holder's release frees it
/// </summary>
public sealed class OwnedFrameRing : IDisposable
{
    private sealed class Slot
    {
        public ID3D11Texture2D? Texture;
        public IDirect3DSurface? Surface;
        /// <summary>
        /// Passed by ref to the converter so it is created once and kept; it is disposed together
        /// with the texture it views.
        /// </summary>
        public ID3D11RenderTargetView? Rtv; // tone-map target on the HDR path, reused (never recreated) while the slot texture stays
        public int Width;
        public int Height;
        /// <summary>
        /// Changed only with Interlocked/Volatile; this field is the whole lease protocol for the
        /// slot.
        /// </summary>
        public int Leased; // 0 = FREE, 1 = LEASED, 2 = dead after ring dispose
    }

    public const int DefaultSlotCount = 6;

    private readonly ID3D11DeviceProvider _deviceProvider;
    private readonly ILogger _logger;
    private readonly Slot[] _slots;
    private readonly HdrToSdrFrameConverter? _hdrConverter;

    /// <summary>
    /// A starting point only; the scan still tries every slot, so a stale hint costs a few CAS
    /// calls, not correctness.
    /// </summary>
    private int _nextSlotHint;
    private long _framesCopied;
    private long _framesDroppedNoFreeSlot;
    private long _framesDroppedSizeMismatch;
    private long _framesDroppedHdrConvert;
    /// <summary>
    /// Incremented per mismatch; only the transition to 1 logs, so the warning appears once per
    /// ring.
    /// </summary>
    private int _sizeMismatchLogged;
    private int _hdrDropLogged;
    private int _disposed;

    public OwnedFrameRing(
        ID3D11DeviceProvider deviceProvider,
        ILogger<OwnedFrameRing> logger,
        int slotCount = DefaultSlotCount,
        HdrToSdrFrameConverter? hdrConverter = null)
    {
        // Fewer than 2 slots would leave the capture thread nothing to write while the encoder
        // holds the only one.
        if (slotCount < 2)
            throw new ArgumentOutOfRangeException(nameof(slotCount), "at least 2 slots (one in flight to the encoder, one being written)");
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _hdrConverter = hdrConverter;
        _slots = new Slot[slotCount];
        for (int i = 0; i < slotCount; i++)
            _slots[i] = new Slot();
    }

    public int SlotCount => _slots.Length;

    public int LeasedSlotCount
    {
        get
        {
            int leased = 0;
            foreach (var slot in _slots)
                if (Volatile.Read(ref slot.Leased) == 1)
                    leased++;
            return leased;
        }
    }

    public long FramesCopied => Interlocked.Read(ref _framesCopied);
    public long FramesDroppedNoFreeSlot => Interlocked.Read(ref _framesDroppedNoFreeSlot);
    public long FramesDroppedSizeMismatch => Interlocked.Read(ref _framesDroppedSizeMismatch);
    public long FramesDroppedHdrConvert => Interlocked.Read(ref _framesDroppedHdrConvert);

    /// <summary>
    /// Copies the source texture (or the crop rectangle within it, in source pixels)
    /// into a leased slot texture. HDR (FP16) sources go through the tone-map
    /// shader; a cropped SDR source is a CopySubresourceRegion, an uncropped one
    /// a CopyResource.
    /// </summary>
    /// <returns>true with a ready (slot, surface) lease; false when the frame must be dropped (no free slot, size mismatch, or copy failure)</returns>
    public bool TryCopy(ID3D11Texture2D source, int width, int height, out int slotIndex, out IDirect3DSurface? surface, ClientBox? crop = null)
    {
        slotIndex = -1;
        surface = null;

        // Checked before leasing so a disposed ring never hands out a slot; a dispose racing past
        // this check is handled by ReleaseSlot.
        if (Volatile.Read(ref _disposed) != 0)
            return false;

        var slot = AcquireFreeSlot(out slotIndex);
        if (slot == null)
        {
            Interlocked.Increment(ref _framesDroppedNoFreeSlot);
            return false;
        }

        try
        {
            var srcDesc = source.Description;
            // Width and height must describe the whole source; a crop is applied afterwards in
            // source pixels.
            if ((int)srcDesc.Width != width || (int)srcDesc.Height != height)
            {
                // Drop rather than stretch. Surfaced ONCE; the count rides the
                // Dispose() summary.
                Interlocked.Increment(ref _framesDroppedSizeMismatch);
                if (Interlocked.Increment(ref _sizeMismatchLogged) == 1)
                    _logger.LogWarning(
                        "[frame-ring] Source texture {SW}x{SH} does not match the frame's {W}x{H}; dropped (logged once, counted)",
                        srcDesc.Width, srcDesc.Height, width, height);
                ReleaseSlot(slotIndex);
                slotIndex = -1;
                return false;
            }

            var copyWidth = crop?.Width ?? width;
            var copyHeight = crop?.Height ?? height;
            // Slots are sized to the copy (crop) size, not the source size, so a changed crop
            // recreates every slot texture as each is reused.
            EnsureSlotTexture(slot, copyWidth, copyHeight);

            if (srcDesc.Format == Format.R16G16B16A16_Float)
            {
                // FP16 scRGB (HDR) source: a plain copy cannot convert formats, so
                // tone-map it into the slot's BGRA texture. Counted and logged once,
                // like the other drop paths.
                if (_hdrConverter == null || !_hdrConverter.TryConvert(
                        source, slot.Texture!, ref slot.Rtv, copyWidth, copyHeight,
                        crop?.X ?? 0, crop?.Y ?? 0))
                {
                    Interlocked.Increment(ref _framesDroppedHdrConvert);
                    if (Interlocked.Increment(ref _hdrDropLogged) == 1)
                        _logger.LogError(
                            "[frame-ring] FP16 (HDR) frame arrived but the HDR->SDR converter is {State}; HDR frames are being dropped (logged once, counted)",
                            _hdrConverter == null ? "not wired" : "failing");
                    ReleaseSlot(slotIndex);
                    slotIndex = -1;
                    return false;
                }
            }
            else if (crop is ClientBox box)
            {
                // Copy exactly the window's client rectangle out of the source.
                _deviceProvider.ImmediateContext.CopySubresourceRegion(
                    slot.Texture!, 0, 0, 0, 0,
                    source, 0,
                    new Box(box.X, box.Y, 0, box.X + copyWidth, box.Y + copyHeight, 1));
                // On an SDR frame the cached HDR views are dropped so they stop holding source
                // textures, and the white level is re-queried on the next HDR frame.
                _hdrConverter?.ReleaseSourceViews();
            }
            else
            {
                _deviceProvider.ImmediateContext.CopyResource(slot.Texture!, source);
                _hdrConverter?.ReleaseSourceViews();
            }

            Interlocked.Increment(ref _framesCopied);
            // The slot stays LEASED; the caller must hand slotIndex back through ReleaseSlot
            // exactly once.
            surface = slot.Surface;
            return true;
        }
        catch (Exception ex)
        {
            // A copy failure must never strand the slot (it would silently shrink
            // the effective ring and eventually wedge the provider into drops).
            _logger.LogWarning(ex, "[frame-ring] Copy into slot {Slot} failed ({W}x{H}); frame dropped",
                slotIndex, width, height);
            ReleaseSlot(slotIndex);
            slotIndex = -1;
            return false;
        }
    }

    /// <summary>
    /// Ends the frame's lease by releasing its slot.
    /// </summary>
    public void Release(CapturedFrame frame) => ReleaseSlot(frame.Slot);

    /// <summary>
    /// Returns the slot to the pool. Safe to call from any thread, any number of
    /// times for the same index: exactly one caller wins the LEASED->FREE CAS
    /// (others log at debug level and do nothing); an out-of-range index is
    /// ignored. If the ring was disposed meanwhile, this call also performs the
    /// deferred disposal of the slot.
    /// </summary>
    public void ReleaseSlot(int slotIndex)
    {
        // Unsigned compare rejects negatives (including the -1 of a failed TryCopy) and too-large
        // indexes in one test.
        if ((uint)slotIndex >= (uint)_slots.Length)
            return; // not a slot index; nothing to free

        var slot = _slots[slotIndex];
        // Only the LEASED->FREE transition frees anything, so concurrent or repeated releases of
        // one slot cannot both act.
        var previous = Interlocked.CompareExchange(ref slot.Leased, 0, 1);
        if (previous != 1)
        {
            // 0 = already free (a double release), 2 = dead (released after dispose).
            // Nothing freed; the ring did not double-free.
            _logger.LogDebug("[frame-ring] Slot {Slot} released twice (state {State})", slotIndex, previous);
            return;
        }

        // Read after the CAS: if Dispose already ran, its FreeIfUnleased saw this slot leased and
        // skipped it, so this caller must free it.
        if (Volatile.Read(ref _disposed) != 0)
            FreeIfUnleased(slot);
    }

    private static void FreeIfUnleased(Slot slot)
    {
        // dead (2) blocks a racing release from also attempting the free.
        if (Interlocked.CompareExchange(ref slot.Leased, 2, 0) != 0)
            return;

        // Order is view, WinRT surface, then the texture they reference.
        try { slot.Rtv?.Dispose(); } catch { /* already released */ }
        try { slot.Surface?.Dispose(); } catch { /* already released */ }
        try { slot.Texture?.Dispose(); } catch { /* already released */ }
        slot.Rtv = null;
        slot.Surface = null;
        slot.Texture = null;
    }

    private Slot? AcquireFreeSlot(out int index)
    {
        var count = _slots.Length;
        var hint = Volatile.Read(ref _nextSlotHint);
        for (int offset = 0; offset < count; offset++)
        {
            // Round-robin from the hint spreads writes across slots, so the slot just handed to an
            // encoder is the last one reused.
            var candidate = (hint + offset) % count;
            if (Interlocked.CompareExchange(ref _slots[candidate].Leased, 1, 0) == 0)
            {
                Volatile.Write(ref _nextSlotHint, (candidate + 1) % count);
                index = candidate;
                return _slots[candidate];
            }
        }

        index = -1;
        return null;
    }

    /// <summary>
    /// Slot textures are created lazily at the FIRST frame's copy size and
    /// recreated only on a resolution/crop change.
    /// </summary>
    private void EnsureSlotTexture(Slot slot, int width, int height)
    {
        if (slot.Texture != null && slot.Width == width && slot.Height == height)
            return;

        // Disposing a leased slot's old texture is allowed here because only the capture thread,
        // holding this slot's lease, reaches this path.
        slot.Rtv?.Dispose();
        slot.Surface?.Dispose();
        slot.Texture?.Dispose();
        slot.Rtv = null;
        slot.Surface = null;
        slot.Texture = null;

        var textureDescription = new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            CPUAccessFlags = CpuAccessFlags.None,
            MiscFlags = ResourceOptionFlags.None
        };

        // RenderTarget is needed for the tone-map pass and ShaderResource for encoders that sample
        // the frame.
        slot.Texture = _deviceProvider.D3D11Device.CreateTexture2D(textureDescription);
        slot.Surface = SurfaceInteropHelper.CreateDirect3DSurfaceFromTexture(slot.Texture);
        slot.Width = width;
        slot.Height = height;
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent; only the first caller frees and logs.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Free what no encoder holds. Leased slots die when their holders release
        // them (ReleaseSlot checks _disposed after its own CAS).
        int stillLeased = 0;
        foreach (var slot in _slots)
        {
            // Free slots become dead here; leased ones are only counted and are freed by their
            // holder's ReleaseSlot.
            FreeIfUnleased(slot);
            if (Volatile.Read(ref slot.Leased) == 1)
                stillLeased++;
        }

        // The ring disposes the converter it was given, so the converter must not be shared with
        // another ring.
        _hdrConverter?.Dispose();

        _logger.LogInformation(
            "[frame-ring] Disposed: copied={Copied}, droppedNoFreeSlot={Dropped}, droppedSizeMismatch={SizeMismatch}, droppedHdrConvert={HdrConvert}, slotsStillLeasedAtDispose={Leaked} (freed by their holders)",
            FramesCopied, FramesDroppedNoFreeSlot, FramesDroppedSizeMismatch, FramesDroppedHdrConvert, stillLeased);
    }
}
