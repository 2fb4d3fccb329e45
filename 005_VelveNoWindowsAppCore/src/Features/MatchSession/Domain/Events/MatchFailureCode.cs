using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// Reason the current match ended (normal completion, abort, or forced stop).
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MatchAbandonReason
{
    /// <summary>
    /// Unknown comes first and is therefore the default when no reason is set.
    /// </summary>
    Unknown,
    UserExitedGame,
    GameCrashed,
    GameWindowLost,
    CaptureFailed,
    SystemShutdown,
    UserCancelled,
    SessionTimeout,
    GameSwitched,
    FalseStart,
    NotRecordedMode,

    /// <summary>
    /// The detection policy resolved <c>match:outcome=discard</c>: the match is faked /
    /// never counts, so the live video is aborted with no durable metadata persisted and no
    /// finalization, and this reason flows to <c>MatchAbortedEvent.Reason</c>.
    /// Additive member; the enum serializes by member name, so renumbering is avoided.
    /// The discarded artifact is deleted rather than salvaged: a faked/non-counting match must
    /// never be uploaded or surfaced retrievable via Save Last Match. The host wires a
    /// discard-and-clear reaction that deletes the session's salvage artifacts.
    /// </summary>
    PolicyDiscarded,

    /// <summary>The catalog marks the match's mode or map as one that is never recorded (Ground War).</summary>
    ExcludedMode,

    /// <summary>The policy's discard_match action ended the match; its recording is thrown away.</summary>
    PolicyAbortDiscarded,

    /// <summary>The policy's abort_match action ended the match before it had an outcome (false start).</summary>
    PolicyAbortNoOutcome,
}

/// <summary>
/// Reason a match ended with a failure outcome.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MatchFailureCode
{
    /// <summary>
    /// The Finalization* members mirror FinalizationFailureCode except OrphanAdopted and
    /// NoPlayableVideo. A new finalization code that should surface as a match failure needs a
    /// matching member here.
    /// </summary>
    Unknown = 0,
    OcrTimeout,
    OcrModelError,
    OcrLowConfidence,
    CaptureLost,
    EncoderBackpressure,
    EncoderCrash,
    DiskFull,
    MemoryExhausted,
    NetworkError,
    ConfigurationError,
    FinalizationNoFinalPath,
    FinalizationFileMissing,
    FinalizationPartialOnly,
    FinalizationNoAuthUser,
    FinalizationNoLocalUser,
    FinalizationMetadataExtractionFailed,
    FinalizationPersistenceError,
    FinalizationUnexpected,
}
