using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

/// <summary>
/// Reason an encoder entered a degraded state. Crash-related degradations are surfaced via
/// RecordingFailedEvent rather than this enum to keep the two pathways distinct and to let service
/// subscribers handle them with different policies.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EncoderDegradationReason

{
    /// <summary>
    /// Serialized by member name, so members can be reordered but not renamed. Unknown = 0 is the
    /// default.
    /// </summary>
    Unknown = 0,
    HighCpuUsage,
    HighGpuUsage,
    MemoryPressure,
    DiskSlowdown,
    FrameBackpressure,
    NetworkCongestion,
}

/// <summary>
/// Classified reason a recording failed.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RecordingFailureCode
{
    /// <summary>
    /// Also serialized by name; Unknown = 0 is the default for an unclassified failure.
    /// </summary>
    Unknown = 0,
    EncoderInitFailed,
    EncoderCrashed,
    AudioCaptureFailed,
    DiskFull,
    DiskWriteError,
    MemoryExhausted,
    FrameBusDisconnected,
    FinalizationFailed,
    PermissionDenied,
    EntitlementsBlocked,
    CodecUnsupported,
    SessionMismatch,
}
