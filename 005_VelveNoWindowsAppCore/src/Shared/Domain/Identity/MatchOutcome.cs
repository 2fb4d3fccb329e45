namespace VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// How a match ended, as classified by the lifecycle scope's cause mapping.
/// Public and game-neutral so the IPC-side
/// <c>LifecycleStateEvent</c> and the agent's persisted-match records share
/// one vocabulary with the producers.
/// </summary>
/// <remarks>
/// Distinct from <see cref="Features.Recording.Domain.ValueObjects.RecordingOutcome"/>,
/// which is the recording file's two-way terminal state; this is the match
/// lifecycle's four-way verdict. Mirrors proto <c>match_lifecycle.proto::MatchOutcome</c>.
/// </remarks>
public enum MatchOutcome
{
    /// <summary>
    /// Mirrors the proto, so values must keep their numbers; Unknown is the zero default.
    /// </summary>
    Unknown = 0,
    Completed = 1,
    Aborted = 2,
    Failed = 3,
    Timeout = 4,

    /// <summary>Detector read a wrong/transition state (load_loss etc.). The match is
    /// discard-eligible — nothing about it reached the server and it never will.</summary>
    InvalidDetection = 5,
}
