namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// Bounded-buffer options for <see cref="ICaptureFrameSource.Frames"/>.
/// <para>
/// Defaults to an 8-frame buffer with <see cref="DropPolicy.DropOldest"/>.
/// </para>
/// </summary>
/// <param name="Capacity">
/// Maximum number of frames buffered at any instant.
/// </param>
/// <param name="DropPolicy">
/// Overflow strategy. <see cref="DropPolicy.DropOldest"/> keeps the consumer
/// fed with the freshest frames.
/// </param>
/// <param name="BlockOnFull">
/// Whether a full buffer makes the producer wait rather than drop.
/// </param>
/// <param name="HighWatermark">Optional high watermark.</param>
/// <param name="LowWatermark">Optional low watermark.</param>
/// <param name="FramesPerSecond">
/// When non-null, the source delivers at most this many frames per second of
/// the session clock.
/// </param>
public sealed record FrameStreamOptions(
    int Capacity = 8,
    DropPolicy DropPolicy = DropPolicy.DropOldest,
    bool BlockOnFull = false,
    int? HighWatermark = null,
    int? LowWatermark = null,
    int? FramesPerSecond = null);
