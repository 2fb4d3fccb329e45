using System.Threading.Channels;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// One consumer's consuming handle to a frame bus. Holds an <see cref="IDisposable"/>
/// registration under the bus's stream-kind registry. The Encoder and Ocr kinds are
/// reserved for exactly one subscriber each and are bootstrapped synchronously when the
/// bus is constructed, before any publish: registering a second subscription under
/// either of those kinds throws <see cref="InvalidOperationException"/> from
/// <see cref="IFrameBus.Subscribe"/> directly, and the error is not delivered through
/// <see cref="Reader"/> (no frame flows through a failed registration).
/// Preview and Thumbnail are broadcast — any number may coexist.
/// </summary>
public interface IFrameSubscription : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Unique identity of this subscription, used to tell apart registrations — for
    /// example, which side of a replacement is completing.
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// Stream kind this subscription was registered under.
    /// </summary>
    FrameStreamKind Kind { get; }

    /// <summary>
    /// Channel reader for this subscription. The consumer must dispose frames it receives.
    /// The channel bounds default from <see cref="IFrameBus.Subscribe"/>'s options.
    /// </summary>
    ChannelReader<RefCountedFrame> Reader { get; }

    /// <summary>
    /// Snapshot of this subscription's per-stream metrics: queue depth, disposal, peak
    /// dwell, and the FrameTap-sampled per-frame processing duration that the corrective
    /// adapter's duty-cycle estimate consumes in `RequiredFramesPerSecond`.
    /// </summary>
    FrameStreamMetrics GetMetrics();
}
