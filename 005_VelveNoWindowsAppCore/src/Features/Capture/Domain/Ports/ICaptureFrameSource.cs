using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// A source of captured frames. The lifecycle is completion based: <see cref="StopAsync"/>
/// initiates a synchronous, permanent close of the frame bus and detaches the WGC
/// handlers — frames drop immediately, consumers drain their own backlog and observe
/// completion. No frames flow between <see cref="StopAsync"/> and a later
/// <see cref="StartAsync"/>; a stopped source cannot be restarted.
/// </summary>
public interface ICaptureFrameSource : IAsyncDisposable
{
    /// <summary>
    /// Starts capture. The first <see cref="StartAsync"/> call is the real start —
    /// WGC startup, window validation, and the stall monitor. A call made while the
    /// source is already running returns success unless <paramref name="ct"/> is
    /// already cancelled or the first start failed, in which case it returns failure.
    /// </summary>
    /// <param name="ct">Cancellation token for the start operation.</param>
    Task StartAsync(CancellationToken ct);

    /// <summary>
    /// Stops capture permanently. WGC detaches and the frame bus closes synchronously;
    /// this returns completion, not a drain. Calling StopAsync again on a stopped
    /// source returns success immediately; once a source's StopAsync has returned,
    /// neither the frame source nor its WGC path can serve a request again.
    /// </summary>
    Task StopAsync();

    /// <summary>
    /// Bus this source publishes frames onto. Consumers must attach all required
    /// subscribers before calling <see cref="StartAsync"/> — the Encoder and Ocr
    /// streams are bootstrapped synchronously there and break the DropOldest
    /// backpressure invariant if attached later.
    /// </summary>
    IFrameBus FrameBus { get; }
}
