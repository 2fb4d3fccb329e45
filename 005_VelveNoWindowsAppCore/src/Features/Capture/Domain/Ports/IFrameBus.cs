using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// Drop policy applied when a bounded subscriber channel is full at publish time.
/// </summary>
public enum DropPolicy
{
    /// <summary>
    /// Evict the oldest queued frame to make room for the new one. Timestamps carried
    /// inside the frame record actual source time, so eviction is transparent for ETA realignment.
    /// </summary>
    DropOldest,

    /// <summary>
    /// Drop the incoming frame when the channel is full.
    /// </summary>
    DropNewest,

    /// <summary>
    /// Reject the publish when the channel is full.
    /// </summary>
    Reject,
}

/// <summary>
/// Bus distributing captured frames to per-kind subscriber channels.
/// </summary>
public interface IFrameBus
{
    /// <summary>
    /// Publishes a frame to all subscribers.
    /// </summary>
    /// <param name="frame">Captured frame to publish.</param>
    /// <param name="ct">Cancellation token for the publish.</param>
    ValueTask<bool> PublishAsync(CapturedFrame frame, CancellationToken ct = default);

    /// <summary>
    /// Publishes a frame without waiting.
    /// </summary>
    /// <param name="frame">Captured frame to publish.</param>
    bool TryPublish(CapturedFrame frame);

    /// <summary>
    /// Registers a subscriber under the given stream kind.
    /// </summary>
    /// <param name="kind">Stream kind to subscribe under.</param>
    /// <param name="options">Optional channel options for the subscription.</param>
    IFrameSubscription Subscribe(FrameStreamKind kind, FrameStreamOptions? options = null);

    /// <summary>
    /// Completes the bus, optionally waiting for subscribers to drain.
    /// </summary>
    /// <param name="waitForDrain">Whether to wait for subscriber channels to drain.</param>
    /// <param name="timeout">Optional bound on the drain wait.</param>
    Task CompleteAsync(bool waitForDrain = true, TimeSpan? timeout = null);

    /// <summary>
    /// Snapshot of the bus-wide metrics.
    /// </summary>
    FrameBusMetrics GetMetrics();

    /// <summary>
    /// Resets the bus-wide metrics.
    /// </summary>
    void ResetMetrics();

    /// <summary>
    /// Frame rate currently required by the subscribers.
    /// </summary>
    int RequiredFramesPerSecond { get; }

    /// <summary>
    /// Raised when <see cref="RequiredFramesPerSecond"/> changes.
    /// </summary>
    event Action<int> RequiredFramesPerSecondChanged;
}
