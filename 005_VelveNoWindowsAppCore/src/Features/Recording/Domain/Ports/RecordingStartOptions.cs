using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Options passed to <see cref="IRecordingLifecycleService.StartAsync"/>.
/// </summary>
/// <remarks>
/// <para>
/// All fields have defaults that match the VelveNo release profile. Callers may
/// override fields by constructing with object-initializer syntax; individual
/// fields cannot be changed after construction because the record is immutable.
/// </para>
/// </remarks>
public sealed record RecordingStartOptions
{
    /// <summary>
    /// Optional game metadata embedded in the recording sidecar.
    /// <c>null</c> is valid — a recording may be started without metadata.
    /// </summary>
    public RecordingMetadata? Metadata { get; init; }

    /// <summary>
    /// Maximum frames held in the capture ring buffer before the drop policy
    /// is invoked. Default: 300 (≈ 5 seconds at 60 fps).
    /// </summary>
    public int MaxBufferedFrames { get; init; } = 300;

    /// <summary>
    /// Back-pressure policy when the capture ring buffer is full.
    /// Default: <see cref="FrameDropPolicy.OldestNonKeyframe"/>.
    /// </summary>
    public FrameDropPolicy DropPolicy { get; init; }
        = FrameDropPolicy.OldestNonKeyframe;

    /// <summary>
    /// Target frame rate. <c>null</c> means the encoder locks to the
    /// capture source's native refresh rate.
    /// </summary>
    public int? TargetFps { get; init; }

    /// <summary>Output container format. Default: <see cref="VideoContainer.Mp4"/>.</summary>
    public VideoContainer Container { get; init; } = VideoContainer.Mp4;

    /// <summary>Video stream codec. Default: <see cref="VideoCodec.H264"/>.</summary>
    public VideoCodec VideoCodec { get; init; } = VideoCodec.H264;

    /// <summary>Audio stream codec. Default: <see cref="AudioCodec.Aac"/>.</summary>
    public AudioCodec AudioCodec { get; init; } = AudioCodec.Aac;

    /// <summary>
    /// Target bitrate in bits per second.
    /// Default: 20 000 000 (20 Mbps), matching the VelveNo release profile.
    /// </summary>
    public int BitrateVbps { get; init; } = 20_000_000;

    /// <summary>
    /// When <c>true</c> hardware-accelerated encoding is requested.
    /// Default: <c>true</c>.
    /// </summary>
    public bool UseHardwareAcceleration { get; init; } = true;
}
