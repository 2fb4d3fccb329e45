namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// The immutable slice of capture state the watchdog decides from.
/// </summary>
/// <param name="IsCapturing">True while a capture provider is running.</param>
/// <param name="LastFrameQpc">QPC timestamp of the last frame, or <c>null</c> before the first one.</param>
/// <param name="RingFramesCopied">Frames copied into the frame ring.</param>
/// <param name="RingDroppedNoFreeSlot">Frames dropped because no ring slot was free.</param>
/// <param name="RingDroppedSizeMismatch">Frames dropped because of a size mismatch.</param>
internal readonly record struct CaptureStallSnapshot(
    bool IsCapturing,
    long? LastFrameQpc,
    long RingFramesCopied,
    long RingDroppedNoFreeSlot,
    long RingDroppedSizeMismatch);
