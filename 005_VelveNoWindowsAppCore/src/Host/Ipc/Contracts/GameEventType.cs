using Google.Protobuf.Reflection;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Wire-side mirror of the proto <c>GameEventType</c> enum. The integer values
/// must round-trip exactly to the .proto numbering in
/// <c>Contracts/agent_status.proto</c> — gRPC clients use these to decode the
/// <c>GameEvent.event_type</c> field.
///
/// The legacy alias <see cref="GameSessionEnded"/> persists (and stays sendable
/// on the wire) for one release so the WPF binary built before the convergence
/// still parses the discriminant the agent emits. New code paths emit
/// <see cref="MatchFinalized"/>; the WPF prefers it and keeps the alias as a
/// deprecated back-compat input.
/// </summary>
public enum GameEventType
{
    /// <summary>
    /// Numbers must stay equal to the proto tags; new values go at the end and existing ones are
    /// never renumbered.
    /// </summary>
    [OriginalName("GAME_SESSION_STARTED")]
    GameSessionStarted = 0,
    [OriginalName("GAME_WINDOW_BOUND")]
    GameWindowBound = 1,

    /// <summary>
    /// Deprecated in F2 / J8. Wire-level alias retained so binaries built
    /// before the match-provenance convergence still parse the discriminant
    /// the agent emits. New producers extend AgentStateEvent.match to carry
    /// the lifecycle outcome themselves; consumers prefer that surface and
    /// only use GameSessionEnded for version-skewed agents. Removal is gated
    /// on the v2.1 retirement criterion in
    /// Core/docs/lifecycle-convergence-plan.md.
    /// </summary>
    [OriginalName("GAME_SESSION_ENDED")]
    GameSessionEnded = 2,

    /// <summary>
    /// GameSessionFailed and MatchFailed are separate discriminants, so consumers need to handle
    /// both.
    /// </summary>
    [OriginalName("GAME_SESSION_FAILED")]
    GameSessionFailed = 3,
    [OriginalName("GAME_STATE_CHANGED")]
    GameStateChanged = 4,
    [OriginalName("MATCH_INFO_UPDATED")]
    MatchInfoUpdated = 5,
    [OriginalName("AUDIO_WARNING")]
    AudioWarning = 6,
    /// <summary>
    /// Asks the UI to push a fresh token, for example through UpdatePushed.
    /// </summary>
    [OriginalName("TOKEN_REFRESH_REQUESTED")]
    TokenRefreshRequested = 7,
    [OriginalName("STREAM_CONNECTED")]
    StreamConnected = 8,
    [OriginalName("MATCH_FAILED")]
    MatchFailed = 9,

    /// <summary>
    /// Canonical producer event for a finalized match. Carries the DB message_id
    /// (or -1 when the row didn't persist) and the inference-session id in
    /// metadata, plus a boolean <c>held</c> flag for timeout-hold lifecycles.
    /// </summary>
    [OriginalName("MATCH_FINALIZED")]
    MatchFinalized = 10,

    /// <summary>
    /// Backend acknowledgment: the match's metadata + highlights synced and
    /// the video upload committed. The WPF subscribes here (in addition to
    /// the deprecated match.id event) to reset its match panel. Metadata
    /// includes match.id, video.id, upload.completed=true.
    /// </summary>
    [OriginalName("MATCH_SYNCED")]
    MatchSynced = 11,

    /// <summary>Agent-raised alert for a post-install misconfiguration the operator can fix (J9).</summary>
    [OriginalName("AGENT_ALERT")]
    AgentAlert = 12,

    /// <summary>
    /// Producer event: a recorder start was refused by a quality/size gate,
    /// not by a fault. Metadata carries reason + (when known) resolution so
    /// the WPF can render the optimization guidance from the eval without
    /// having to reverse-engineer it from logs. Added at the end (field 13)
    /// to honour the wire-stability rule.
    /// </summary>
    [OriginalName("RECORDING_SKIPPED")]
    RecordingSkipped = 13,

    /// <summary>
    /// The agent toggled decided-match upload holding (eval 12.6: an
    /// uploaded match is auto-reported to EA, so a wrongly-concluded match
    /// must not have anything to report by the time it becomes known). The
    /// <c>held</c> metadata entry carries the new state; the WPF shows a
    /// discreet indicator while it is set. Added at the end (field 14) to
    /// honour the wire-stability rule.
    /// </summary>
    [OriginalName("UPLOAD_HOLD_CHANGED")]
    UploadHoldChanged = 14,
}
