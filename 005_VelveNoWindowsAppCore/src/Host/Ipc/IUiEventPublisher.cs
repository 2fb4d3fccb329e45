/*
 * Publishes game events toward the UI and defines the string vocabulary that goes with them.
 * Callers pass a GameEventType, an optional game name and match id, and an optional string
 * metadata map. UiEventStates supplies values for the state entry and UiEventMetadataKeys supplies
 * the map's keys, so every producer spells them the same way.
 */
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Host.Ipc;

public interface IUiEventPublisher
{
    /// <summary>
    /// Metadata and the token are optional, and the ValueTask return lets an implementation
    /// complete without allocating a Task.
    /// </summary>
    ValueTask PublishAsync(
        GameEventType type,
        String? gameName,
        String? matchId,
        IReadOnlyDictionary<String, String>? metadata = null,
        CancellationToken ct = default);
}

/// <summary>
/// Snake_case names for lifecycle states, running from idle through post_match.
/// </summary>
internal static class UiEventStates
{
    public const string Idle = "idle";
    public const string InLobby = "in_lobby";
    public const string LoadingMatch = "loading_match";
    public const string InMatch = "in_match";
    public const string PostMatch = "post_match";
}

/// <summary>
/// These are camelCase keys for the metadata map. The map's values are always strings, so numbers,
/// flags and timestamps such as Fps, Held or StartedAt must be formatted by the caller before
/// publishing.
/// </summary>
internal static class UiEventMetadataKeys
{
    public const string SessionId = "sessionId";
    public const string MatchId = "matchId";
    public const string GameName = "gameName";
    public const string Game = "game";
    public const string State = "state";
    public const string PolicyVersion = "policyVersion";
    public const string ProcessId = "processId";
    public const string ProcessName = "processName";
    public const string Hwnd = "hwnd";
    public const string IsFullscreen = "isFullscreen";
    public const string StartedAt = "startedAt";
    public const string EndedAt = "endedAt";
    public const string FailedAt = "failedAt";
    public const string AbortedAt = "abortedAt";
    public const string Map = "map";
    public const string Mode = "mode";
    public const string Lobby = "lobby";
    public const string LobbyBots = "lobbyBots";
    public const string Confidence = "confidence";
    public const string Reason = "reason";
    public const string Held = "held";
    public const string Resolution = "resolution";
    public const string Fps = "fps";
    public const string Encoder = "encoder";
    public const string MicEnabled = "micEnabled";
    public const string ControllerEnabled = "controllerEnabled";
    public const string Duration = "duration";
    public const string FilePath = "filePath";
    public const string DroppedFramesPct = "droppedFramesPct";
    public const string BlobName = "blobName";
    public const string BlobUrl = "blobUrl";
    public const string FileSize = "fileSize";
    public const string Progress = "progress";
    public const string CanRetry = "canRetry";
    public const string Error = "error";
    public const string ErrorCode = "errorCode";
    public const string Component = "component";
    public const string Severity = "severity";
    public const string Title = "title";
    public const string MapConfidence = "mapConfidence";
    public const string ModeConfidence = "modeConfidence";
}
