using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;

/// <summary>
/// One captured frame, in GPU memory.
/// </summary>
public readonly struct CapturedFrame
{
    /// <summary>
    /// A fresh <see cref="IDirect3DSurface"/> wrapper over the per-slot texture.
    /// A consumer that needs the frame to outlive the delivery callback must copy
    /// into its own storage instead of retaining this wrapper.
    /// </summary>
    public IDirect3DSurface Surface { get; init; }

    /// <summary>
    /// Width and Height are plain values that are copied with the struct. Unlike Surface, they stay
    /// usable after the frame's slot has been released.
    /// </summary>
    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>
    /// 100-nanosecond ticks on the session timebase.
    /// </summary>
    public long Timestamp100ns { get; init; }

    /// <summary>
    /// Raw QueryPerformanceCounter value of the capture boundary, kept
    /// alongside <see cref="Timestamp100ns"/> for latency instrumentation.
    /// </summary>
    public long CaptureQpc { get; init; }

    /// <summary>
    /// Monotonic producer-side frame identity.
    /// </summary>
    public ulong FrameId { get; init; }

    /// <summary>
    /// The ring slot that owns <see cref="Surface"/>'s D3D11 texture.
    /// </summary>
    public int Slot { get; init; }

    /// <summary>
    /// Whether this frame came from an HDR source.
    /// </summary>
    public bool SourceHdr { get; init; }
}
