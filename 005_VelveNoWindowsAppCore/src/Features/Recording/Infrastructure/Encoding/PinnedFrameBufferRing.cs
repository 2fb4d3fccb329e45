using System.Buffers;
using System.Runtime.CompilerServices;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;

/// <summary>
/// Fixed ring of pre-allocated, pinned <see cref="byte"/> buffers that frames are copied through
/// instead of allocating <c>new byte[frameBytes]</c> per frame.
///
/// <para>Two properties matter on top of the plain pre-allocation:</para>
/// <list type="bullet">
/// <item>
/// <description><b>Pinned</b> (<see cref="GC.AllocateUninitializedArray{T}"/>
/// <c>(frameBytes, pinned: true)</c>): native code can copy straight into the buffer without a
/// collection relocating it underneath.</description>
/// </item>
/// <item>
/// <description><b>Never grows.</b> <see cref="TryRent"/> fails when every buffer is out on loan
/// instead of allocating a fresh one; the caller then falls back to its own path. The failure
/// counter shows when the ring is too small.</description>
/// </item>
/// </list>
/// </summary>
public sealed class PinnedFrameBufferRing
{
    /// <summary>Number of buffers in the ring.</summary>
    public const int SlotCount = 3;

    private readonly Lease[] _leases;
    private long _rentFailures;

    /// <param name="frameBytes">Exact byte size of every buffer in the ring.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="frameBytes"/> is not positive.</exception>
    public PinnedFrameBufferRing(int frameBytes)
    {
        if (frameBytes <= 0) throw new ArgumentOutOfRangeException(nameof(frameBytes));

        FrameBytes = frameBytes;
        // Lock-free renting: slot availability comes from an atomic exchange on each lease's own
        // flag, so more than one thread may rent or free at the same moment. The buffers are
        // pinned and referenced by the ring, so they are never collected or relocated while it lives.
        _leases = new Lease[SlotCount];
        // All buffers are allocated up front, so renting never allocates. Pinned arrays live on
        // the pinned object heap.
        for (var i = 0; i < SlotCount; i++)
            _leases[i] = new Lease(this, GC.AllocateUninitializedArray<byte>(frameBytes, pinned: true));
    }

    /// <summary>Exact byte size of every buffer in the ring.</summary>
    public int FrameBytes { get; }

    /// <summary>Lifetime <see cref="TryRent"/> failures; non-zero means every buffer was out on
    /// loan at once.</summary>
    public long RentFailures => Interlocked.Read(ref _rentFailures);

    /// <summary>
    /// Rents a free buffer, or <see langword="null"/> when all are out on loan (counted). The
    /// caller must eventually <c>Dispose()</c> the lease, on whatever thread that happens.
    /// <para>Each lease carries its own interlocked in-use flag (<see cref="Lease"/>), which gives
    /// exclusive ownership without serialising the renter against a thread that is releasing.</para></summary>
    public Lease? TryRent()
    {
        foreach (var lease in _leases)
            if (Interlocked.CompareExchange(ref lease.LeasedFlag, 1, 0) == 0) return lease;

        // This counts only the calls that found every slot taken. Nothing waits or retries here.
        Interlocked.Increment(ref _rentFailures);
        return null;
    }

    /// <summary>
    /// One pinned frame buffer plus its current ownership. Implements
    /// <see cref="IDisposable"/> so returning the buffer is a plain <c>using</c> or
    /// <c>try/finally</c>. Disposing a buffer nobody rented is a harmless no-op.
    /// </summary>
    public sealed class Lease : IMemoryOwner<byte>
    {
        private readonly PinnedFrameBufferRing _owner;

        /// <summary>0 = free, 1 = on loan. Written from renter and releaser threads,
        /// so access is via <see cref="Interlocked"/> only.</summary>
        internal int LeasedFlag;

        internal Lease(PinnedFrameBufferRing owner, byte[] buffer)
        {
            _owner = owner;
            Buffer = buffer;
        }

        /// <summary>The pinned frame bytes.</summary>
        public byte[] Buffer { get; }

        public Memory<byte> Memory => Buffer.AsMemory();

        /// <summary>Surrenders ownership so the next <see cref="TryRent"/> can hand the
        /// buffer out again. Safe to call on any thread; repeat calls and calls on a buffer
        /// nobody rented are no-ops.</summary>
        public void Dispose() => Interlocked.Exchange(ref LeasedFlag, 0);
    }
}
