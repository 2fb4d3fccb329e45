/*
 * Turns domain events from the event bus into GameEvent messages and queues them on the UI event
 * sink. It also keeps a small per-session lobby cache so lobby type, raw map/mode and bot count
 * can be replayed or suppressed later. The constructor subscribes one async handler per event
 * type, and Dispose releases those subscriptions. Most handlers build one GameEvent, sometimes
 * two, fill its string metadata, await EnqueueAsync and then log. Two pieces of mutable state are
 * shared across handlers. The current game id is set by session starts and game switches and read
 * by most handlers. The lobby cache is written by lobby detections, roster reads and phase
 * changes, and entries are dropped when a session ends, a match is abandoned or the game switches.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Application;
using VelveNo.WindowsApp.Core.Features.Recording.Application.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.Core.Domain.Constants;


namespace VelveNo.WindowsApp.Core.Host.Ipc;

/// <summary>
/// Subscriptions taken in the constructor stay active until Dispose is called. Until then, every
/// published event of the subscribed types reaches these handlers.
/// </summary>
public sealed class EventProjectors : IDisposable
{
    /// <summary>
    /// Every UI-facing GameEvent built here is handed to this sink through EnqueueAsync, and each
    /// handler awaits the enqueue.
    /// </summary>
    private readonly IUiEventSink _sink;
    /// <summary>
    /// Turns raw map and mode identifiers into display names for the current game. Handlers call it
    /// only when the raw value is non-empty.
    /// </summary>
    private readonly IGameMetadataNormalizer _normalizer;
    private readonly ILogger<EventProjectors> _log;
    /// <summary>
    /// Read only by the lobby detection throttle and when storing a new lobby entry. Other handlers
    /// take timestamps from the event itself or from DateTimeOffset.UtcNow.
    /// </summary>
    private readonly IClock _clock;
    /// <summary>
    /// One entry per bus.Subscribe call in the constructor, kept in the same order. Dispose walks
    /// this array.
    /// </summary>
    private readonly IDisposable[] _subscriptions;

    /// <summary>
    /// Lobby detections scoring below this are dropped because the check is a strict less-than. A
    /// score of 0.59 is ignored, while 0.6 or higher passes.
    /// </summary>
    private const float MinLobbyConfidence = 0.6f;
    /// <summary>
    /// Semantic type of roster reads, matched case-insensitively. Events of this type are routed to
    /// OnLobbyRosterRead before any lobby-category check.
    /// </summary>
    private const string LobbyRosterEventId = "private_lobby_roster_read";

    /// <summary>
    /// Timeout for lobby state cache (used by OnSemanticEventDetectedAsync).
    /// </summary>
    private static readonly TimeSpan LobbyStateTtl = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Semantic types that count as a lobby detection. They are compared with OrdinalIgnoreCase, so
    /// "IN_LOBBY" matches "in_lobby".
    /// </summary>
    private static readonly string[] LobbyEventIds =
    {
        "lobby_detected",
        "in_lobby",
        "matchmade_lobby_detected"
    };

    /// <summary>
    /// Accepted categories for lobby detections. The incoming category is lowercased first and then
    /// compared ordinally, so "NAV" also matches.
    /// </summary>
    private static readonly string[] NavigationCategories = { "navigation", "nav" };

    /// <summary>
    /// Cached lobby state per wire session id, filled by lobby detections and
    /// roster reads and replayed on phase changes.
    /// </summary>
    private sealed record LobbyState(
        string? LobbyType,
        string? Map,
        string? Mode,
        DateTimeOffset LastEmitted,
        bool HasExtractedData,
        int? LobbyBots = null,
        int? EmittedLobbyBots = null);

    /// <summary>
    /// Wire form of a session id: ids that parse as GUIDs are sent in .NET's
    /// lowercase 8-4-4-4-12 form (unparseable ids pass through).
    /// </summary>
    private static string WireSessionId(string id) =>
        Guid.TryParse(id, out var guid) ? guid.ToString() : id;

    /// <summary>
    /// Shared by most handlers as the "game" metadata value. It stays "unknown" until a session
    /// start or a game switch sets it, and a session end does not reset it.
    /// </summary>
    private string _currentGameId = "unknown";

    /// <summary>
    /// Keyed by the wire-form session id (WireSessionId), so the Guid-formatted and
    /// string-formatted ids of one session reach the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, LobbyState> _lobbyStates = new();

    public EventProjectors(
        IEventBus bus,
        IUiEventSink sink,
        IGameMetadataNormalizer normalizer,
        ILogger<EventProjectors> log,
        IClock? clock = null)
    {
        _sink = sink;
        _normalizer = normalizer;
        _log = log;
        // Falls back to SystemClock when no clock is injected.
        _clock = clock ?? new SystemClock();
        // Each handler is bound to exactly one event type. Adding a handler means adding a
        // subscription here so that Dispose also releases it.
        _subscriptions = new[]
        {
            bus.Subscribe<GameSessionStarted>(OnStartedAsync),
            bus.Subscribe<GameWindowBound>(OnWindowBoundAsync),
            bus.Subscribe<GameSessionEnded>(OnEndedAsync),
            bus.Subscribe<GameSessionFailed>(OnFailedAsync),
            bus.Subscribe<MatchStarted>(OnMatchStartedAsync),
            bus.Subscribe<MatchInfoUpdated>(OnMatchInfoUpdatedAsync),
            bus.Subscribe<MatchEnded>(OnMatchEndedAsync),
            bus.Subscribe<MatchAbandoned>(OnMatchAbandonedAsync),
            bus.Subscribe<MatchFailed>(OnMatchFailedAsync),
            bus.Subscribe<MatchFinalized>(OnMatchFinalizedAsync),
            bus.Subscribe<MatchMetadataSynced>(OnMatchMetadataSyncedAsync),
            bus.Subscribe<MatchPhaseChangedEvent>(OnPhaseChangedAsync),
            bus.Subscribe<SemanticEventDetected>(OnSemanticEventDetectedAsync),
            bus.Subscribe<GameSwitchRequested>(OnGameSwitchRequestedAsync),
            bus.Subscribe<RuntimeAudioWarningEvent>(OnAudioWarningAsync),
            bus.Subscribe<RecordingFailedEvent>(OnRecordingFailedAsync),
            bus.Subscribe<RuntimeEncoderFailedEvent>(OnEncoderFailedAsync),
            bus.Subscribe<MatchRecordingSkipped>(OnMatchRecordingSkippedAsync),
            bus.Subscribe<UploadHoldChanged>(OnUploadHoldChangedAsync),
            bus.Subscribe<RecordingToFallbackFolderEvent>(OnRecordingToFallbackFolderAsync)
        };
    }

    public void Dispose()
    {
        // Null entries are skipped, and each subscription's Dispose is called once per Dispose
        // call here.
        foreach (var d in _subscriptions) d?.Dispose();
    }

    /// <summary>
    /// Sent when a mid-match encoder failure stopped recording early -> an
    /// always-visible in-app warning.
    /// </summary>
    internal const string EncoderFailedErrorCode = "EncoderFailed";
    internal const string EncoderFailedAlertTitle = "Recording stopped early";
    internal const string EncoderFailedAlertReason =
        "Recording stopped partway through the match. VelveNo saved it up to that point.";

    /// <summary>
    /// Capture was lost because of a driver reset / device loss.
    /// </summary>
    internal const string CaptureLostErrorCode = "CaptureLost";
    internal const string CaptureLostAlertTitle = "Graphics driver reset";
    /// <summary>
    /// Also used as the reason text for CaptureRestarted alerts, which have no reason constant of
    /// their own.
    /// </summary>
    internal const string CaptureLostAlertReason =
        "VelveNo saved the match up to that point and is capturing again.";

    /// <summary>
    /// Capture was lost without a device loss. Uses its own title so the banner
    /// does not claim a driver reset.
    /// </summary>
    internal const string CaptureRestartedErrorCode = "CaptureRestarted";
    internal const string CaptureRestartedAlertTitle = "Capture restarted";

    private async Task OnStartedAsync(GameSessionStarted e, CancellationToken ct)
    {
        // Stores the canonical id from GameIdCanonicalizer, not the raw process name. The raw name
        // still goes out separately as "gameName".
        _currentGameId = GameIdCanonicalizer.Canonicalize(e.GameName);
        var evt = new GameEvent
        {
            Type = GameEventType.GameSessionStarted,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["gameName"] = e.GameName,
                ["processId"] = e.ProcessId.ToString()
            }
        };
        // The timestamp is the wall clock at projection time, not a time carried by the session
        // event.
        await _sink.EnqueueAsync(evt, ct);
        _log.LogInformation("Game session started: {GameName} ({GameId})", e.GameName, _currentGameId);
    }

    private async Task OnWindowBoundAsync(GameWindowBound e, CancellationToken ct)
    {
        // The window handle is sent as its signed 64-bit value in decimal text, and isFullscreen
        // as the literal "true" or "false".
        var evt = new GameEvent
        {
            Type = GameEventType.GameWindowBound,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["hwnd"] = e.WindowHandle.ToInt64().ToString(),
                ["isFullscreen"] = e.IsFullscreen ? "true" : "false"
            }
        };
        await _sink.EnqueueAsync(evt, ct);
    }

    private async Task OnEndedAsync(GameSessionEnded e, CancellationToken ct)
    {
        // "game" here is the id recorded at session start or on the last switch. It is not cleared
        // afterwards.
        var gameEnded = new GameEvent
        {
            Type = GameEventType.GameSessionEnded,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId
            }
        };
        await _sink.EnqueueAsync(gameEnded, ct);

        // Sent after the session-ended message, so the UI sees the end first and then the idle
        // state for the same wire session id.
        var stateChanged = new GameEvent
        {
            Type = GameEventType.GameStateChanged,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["state"] = "idle",
                ["game"] = _currentGameId
            }
        };
        await _sink.EnqueueAsync(stateChanged, ct);

        // Drops cached lobby type, map/mode and bot count for the ended session. A reused id then
        // starts with no throttle history.
        _lobbyStates.TryRemove(WireSessionId(e.SessionId.ToString()), out _);

        _log.LogInformation("Game session ended, UI state -> idle");
    }

    private async Task OnFailedAsync(GameSessionFailed e, CancellationToken ct)
    {
        var evt = new GameEvent
        {
            Type = GameEventType.GameSessionFailed,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["reason"] = e.Error
            }
        };
        // The failure message goes out for every GameSessionFailed, whether or not a capture-loss
        // alert follows it.
        await _sink.EnqueueAsync(evt, ct);

        // Capture-loss alert. `DeviceLost` (a driver reset) gets the driver-reset
        // title; any other capture loss gets the restart title. Non-capture
        // failures produce no banner.
        if (e.CaptureLost)
        {
            // Uses the failure time for both the timestamp and the ISO-8601 round-trip "failedAt"
            // text. Both alert variants share the reason text and differ only in title and
            // errorCode.
            var alert = new GameEvent
            {
                Type = GameEventType.AgentAlert,
                SessionId = WireSessionId(e.SessionId.ToString()),
                TsUnixMs = e.FailedAt.ToUnixTimeMilliseconds(),
                Metadata =
                {
                    ["game"] = _currentGameId,
                    ["severity"] = "warning",
                    ["title"] = e.DeviceLost ? CaptureLostAlertTitle : CaptureRestartedAlertTitle,
                    ["errorCode"] = e.DeviceLost ? CaptureLostErrorCode : CaptureRestartedErrorCode,
                    ["reason"] = CaptureLostAlertReason,
                    ["failedAt"] = e.FailedAt.ToString("O")
                }
            };
            await _sink.EnqueueAsync(alert, ct);
            _log.LogWarning("Capture lost alert for session {SessionId}: {Error}", e.SessionId, e.Error);
        }
    }

    /// <summary>A mid-match encoder death → an always-visible "Recording stopped early"
    /// warning with game + timestamp.</summary>
    private async Task OnEncoderFailedAsync(RuntimeEncoderFailedEvent e, CancellationToken ct)
    {
        // Without a recording id no alert is sent at all, even when a session or match id is
        // present.
        if (e.RecordingId is not { } recordingId) return;
        // When the event carries no session id, SessionId is the empty string rather than
        // "unknown".
        var alert = new GameEvent
        {
            Type = GameEventType.AgentAlert,
            SessionId = e.SessionId is { } sid ? WireSessionId(sid.Value.ToString()) : string.Empty,
            TsUnixMs = e.At.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["severity"] = "warning",
                ["title"] = EncoderFailedAlertTitle,
                ["errorCode"] = EncoderFailedErrorCode,
                ["reason"] = EncoderFailedAlertReason,
                ["failedAt"] = e.At.ToString("O")
            }
        };
        // matchId is added only when the encoder event names a match. Otherwise the key is absent,
        // not empty.
        if (e.MatchId is { } matchId) alert.Metadata["matchId"] = matchId.ToString();
        await _sink.EnqueueAsync(alert, ct);
        _log.LogWarning("Encoder failed alert for recording {RecordingId}: {Error}", e.RecordingId, e.Error);
    }

    private async Task OnMatchStartedAsync(MatchStarted e, CancellationToken ct)
    {
        // Emit MATCH_INFO_UPDATED when detection starts, normalizing map/mode names
        // once at this boundary.
        if (!string.IsNullOrEmpty(e.MapName) || !string.IsNullOrEmpty(e.GameMode))
        {
            // When only one of map or mode is present, only that one is normalized. The other
            // stays null and its key is left out below.
            string? mapDisplay = null;
            if (!string.IsNullOrEmpty(e.MapName))
            {
                mapDisplay = await _normalizer.GetMapDisplayNameAsync(_currentGameId, e.MapName, ct);
            }

            string? modeDisplay = null;
            if (!string.IsNullOrEmpty(e.GameMode))
            {
                modeDisplay = await _normalizer.GetModeDisplayNameAsync(_currentGameId, e.GameMode, e.ModeVariant, ct);
            }

            // Timestamped with the match start time from the event, unlike session events, which
            // use the wall clock.
            var evt = new GameEvent
            {
                Type = GameEventType.MatchInfoUpdated,
                SessionId = WireSessionId(e.SessionId.ToString()),
                TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
                Metadata =
                {
                    ["game"] = _currentGameId,
                    ["matchId"] = e.MatchId.ToString()
                }
            };

            if (!string.IsNullOrEmpty(mapDisplay))
            {
                evt.Metadata["map"] = mapDisplay;
            }
            if (!string.IsNullOrEmpty(modeDisplay))
            {
                evt.Metadata["mode"] = modeDisplay;
            }

            await _sink.EnqueueAsync(evt, ct);
        }

        // Logged even when no event was emitted because both map and mode were empty.
        _log.LogInformation(
            "Match started with map={Map}, mode={Mode}",
            e.MapName ?? "unknown",
            e.GameMode ?? "unknown");
    }

    private async Task OnMatchInfoUpdatedAsync(MatchInfoUpdated e, CancellationToken ct)
    {
        string? mapDisplay = null;
        if (!string.IsNullOrEmpty(e.MapName))
        {
            mapDisplay = await _normalizer.GetMapDisplayNameAsync(_currentGameId, e.MapName, ct);
        }

        string? modeDisplay = null;
        if (!string.IsNullOrEmpty(e.GameMode))
        {
            modeDisplay = await _normalizer.GetModeDisplayNameAsync(_currentGameId, e.GameMode, e.ModeVariant, ct);
        }

        // Unlike OnMatchStartedAsync, this event is queued even when neither map nor mode is
        // present, carrying only game and matchId.
        var evt = new GameEvent
        {
            Type = GameEventType.MatchInfoUpdated,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["matchId"] = e.MatchId.ToString()
            }
        };

        // Use the normalized display names.
        if (!string.IsNullOrEmpty(mapDisplay))
        {
            evt.Metadata["map"] = mapDisplay;
            // A confidence is sent only alongside a non-empty display name. It is formatted with
            // two decimals, so 0.857 becomes "0.86".
            if (e.MapConfidence.HasValue)
            {
                evt.Metadata["mapConfidence"] = e.MapConfidence.Value.ToString("F2");
            }
        }

        if (!string.IsNullOrEmpty(modeDisplay))
        {
            evt.Metadata["mode"] = modeDisplay;
            if (e.ModeConfidence.HasValue)
            {
                evt.Metadata["modeConfidence"] = e.ModeConfidence.Value.ToString("F2");
            }
        }

        // The policy version is copied through as given, only when non-empty.
        if (!string.IsNullOrEmpty(e.PolicyVersion))
        {
            evt.Metadata["policyVersion"] = e.PolicyVersion;
        }

        await _sink.EnqueueAsync(evt, ct);
        _log.LogDebug(
            "Match info updated: Map={Map} ({MapConf:F2}), Mode={Mode} ({ModeConf:F2})",
            e.MapName ?? "unknown",
            e.MapConfidence ?? 0f,
            e.GameMode ?? "unknown",
            e.ModeConfidence ?? 0f);
    }

    private async Task OnMatchEndedAsync(MatchEnded e, CancellationToken ct)
    {
        // A normal end with no reason sends nothing. A reason goes out as a match-info update
        // carrying "reason", not as a state change.
        if (!string.IsNullOrEmpty(e.EndReason))
        {
            var evt = new GameEvent
            {
                Type = GameEventType.MatchInfoUpdated,
                SessionId = WireSessionId(e.SessionId.ToString()),
                TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
                Metadata =
                {
                    ["game"] = _currentGameId,
                    ["matchId"] = e.MatchId.ToString(),
                    ["reason"] = e.EndReason
                }
            };
            await _sink.EnqueueAsync(evt, ct);
        }

        _log.LogInformation("Match ended with reason: {Reason}", e.EndReason ?? "normal");
    }

    /// <summary>
    /// A match that was given up returns the UI to idle (with the abandon reason)
    /// and drops the cached lobby state for its session.
    /// </summary>
    private async Task OnMatchAbandonedAsync(MatchAbandoned e, CancellationToken ct)
    {
        // The abandon reason is sent as the text of e.Reason.ToString(), along with the matchId.
        var stateChanged = new GameEvent
        {
            Type = GameEventType.GameStateChanged,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["state"] = "idle",
                ["game"] = _currentGameId,
                ["matchId"] = e.MatchId.ToString(),
                ["reason"] = e.Reason.ToString()
            }
        };
        await _sink.EnqueueAsync(stateChanged, ct);

        // Uses the same wire-form key as the rest of the cache, so the entry removed is the one
        // filled by lobby detections for this session.
        _lobbyStates.TryRemove(WireSessionId(e.SessionId.ToString()), out _);

        _log.LogInformation("Match abandoned -> UI state: idle");
    }

    /// <summary>
    /// Terminal finalization failure → MATCH_FAILED so the Player can mark the
    /// match as failed instead of leaving it pending.
    /// </summary>
    private async Task OnMatchFailedAsync(MatchFailed e, CancellationToken ct)
    {
        // Carries no "game" key, unlike most other events built here.
        var evt = new GameEvent
        {
            Type = GameEventType.MatchFailed,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds()
        };
        evt.Metadata["matchId"] = e.MatchId.ToString();
        evt.Metadata["errorCode"] = e.Code.ToString();
        // When no reason text is given, the failure code's name is used instead.
        evt.Metadata["reason"] = e.Reason ?? e.Code.ToString();
        // failedAt is sent here as Unix milliseconds text, whereas the alert handlers send an
        // ISO-8601 string.
        evt.Metadata["failedAt"] = e.Timestamp.ToUnixTimeMilliseconds().ToString();
        // Fixed to "false" for every match-failed message.
        evt.Metadata["canRetry"] = "false";
        await _sink.EnqueueAsync(evt, ct);
        _log.LogWarning("Match {MatchId} failed finalization: {Code} ({Reason})",
            e.MatchId, e.Code, e.Reason);
    }

    private async Task OnMatchFinalizedAsync(MatchFinalized e, CancellationToken ct)
    {
        var evt = new GameEvent
        {
            Type = GameEventType.MatchFinalized,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["matchId"] = e.MatchId.ToString(),
                ["filePath"] = e.VideoPath,
                ["fileSize"] = e.FileSizeBytes.ToString()
            }
        };
        await _sink.EnqueueAsync(evt, ct);
        _log.LogInformation("Match {MatchId} finalized -> UI MATCH_FINALIZED", e.MatchId);
    }

    /// <summary>
    /// Bridges a match-level metadata sync receipt to the Player UI as MATCH_SYNCED.
    /// </summary>
    private async Task OnMatchMetadataSyncedAsync(MatchMetadataSynced e, CancellationToken ct)
    {
        // Sync receipts are not tied to a session here, so SessionId is empty and the timestamp is
        // the wall clock at projection time.
        var evt = new GameEvent
        {
            Type = GameEventType.MatchSynced,
            SessionId = string.Empty,
            TsUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["matchId"] = e.MatchGuid.ToString()
            }
        };
        await _sink.EnqueueAsync(evt, ct);
        _log.LogDebug("Match {MatchGuid} metadata synced -> UI MATCH_SYNCED", e.MatchGuid);
    }

    /// <summary>
    /// Handles MatchPhaseChangedEvent emitted by the phase-based state machine.
    ///
    /// Maps internal state machine phases to UI-facing GameStateChanged states:
    /// - InLobby → in_lobby, with map/mode cleared and the cached lobby type and
    ///   bot count re-emitted.
    /// - MatchStarting → loading_match; afterwards the cached map/mode are cleared.
    /// - InMatch → in_match
    /// - MatchEnding → post_match, with the cached lobby type re-emitted.
    /// - Any other → idle
    /// </summary>
    private async Task OnPhaseChangedAsync(MatchPhaseChangedEvent e, CancellationToken ct)
    {
        // Any phase not listed, including ones added later, maps to "idle".
        var uiState = e.NewPhase switch
        {
            GamePhase.InLobby => "in_lobby",
            GamePhase.MatchStarting => "loading_match",
            GamePhase.InMatch => "in_match",
            GamePhase.MatchEnding => "post_match",
            _ => "idle"
        };

        var stateChanged = new GameEvent
        {
            Type = GameEventType.GameStateChanged,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["state"] = uiState,
                ["game"] = _currentGameId,
                ["phase.old"] = e.OldPhase.ToString(),
                ["phase.new"] = e.NewPhase.ToString()
            }
        };

        // When entering InLobby, re-emit the cached lobby type so the UI updates
        // instantly. The per-match map/mode display is cleared, but the lobby type
        // is preserved.
        var sessionIdForLobbyCache = WireSessionId(e.SessionId.ToString());
        // Snapshot taken once. Both the metadata decisions and the later cache rewrites work from
        // this copy, not from a fresh read.
        _lobbyStates.TryGetValue(sessionIdForLobbyCache, out var cachedLobby);

        if (e.NewPhase == GamePhase.InLobby)
        {
            // Clear the per-match map/mode, so the UI never shows stale details
            // from the previous match after returning to the lobby.
            stateChanged.Metadata["map"] = string.Empty;
            // Empty strings are sent rather than leaving the keys out, so the UI receives an
            // explicit clear.
            stateChanged.Metadata["mode"] = string.Empty;

            if (!string.IsNullOrEmpty(cachedLobby?.LobbyType))
            {
                stateChanged.Metadata["lobby"] = cachedLobby!.LobbyType;
            }

            // Forward the cached bot count.
            if (cachedLobby?.LobbyBots is { } bots)
            {
                stateChanged.Metadata["lobbyBots"] =
                    bots.ToString(CultureInfo.InvariantCulture);
            }

            // Clear the cached map/mode for this session so a later lobby detection
            // doesn't replay stale map/mode over our cleared metadata.
            if (cachedLobby is not null)
            {
                // Only map and mode are reset. Lobby type, bot counts, LastEmitted and
                // HasExtractedData stay, so a later detection of the same lobby type without
                // map/mode can still be throttled.
                _lobbyStates[sessionIdForLobbyCache] =
                    cachedLobby with { Map = null, Mode = null };
            }
        }
        else if (e.NewPhase == GamePhase.MatchEnding)
        {
            // Entering post_match: keep the lobby type visible after the match ends.
            if (!string.IsNullOrEmpty(cachedLobby?.LobbyType))
            {
                // Only the lobby type is replayed here. Map, mode and bot count are not included
                // for post_match.
                stateChanged.Metadata["lobby"] = cachedLobby!.LobbyType;
            }
        }

        await _sink.EnqueueAsync(stateChanged, ct);

        // Arms are tried in order, so MatchEnding to InLobby gets the "complete" text before the
        // general "(_, InLobby)" arm. For example, InMatch to InLobby falls through to "Returned
        // to lobby".
        var transitionDesc = (e.OldPhase, e.NewPhase) switch
        {
            (GamePhase.InLobby, GamePhase.MatchStarting) => "📋 Match starting - Loading map/mode",
            (GamePhase.MatchStarting, GamePhase.InMatch) => "🎮 Match started - Now in active match",
            (GamePhase.InMatch, GamePhase.MatchEnding) => "🏁 Match ending - Recording results",
            (GamePhase.MatchEnding, GamePhase.InLobby) => "✅ Match complete - Back in lobby",
            (_, GamePhase.InLobby) => "🔄 Returned to lobby",
            _ => $"Phase: {e.OldPhase} -> {e.NewPhase}"
        };

        _log.LogInformation(
            "{TransitionDesc} (UI state: {State})",
            transitionDesc,
            uiState);

        // When entering MatchStarting, clear cached lobby state
        // so map/mode info doesn't show during loading screen
        if (e.NewPhase == GamePhase.MatchStarting && cachedLobby is not null)
        {
            // Runs after the enqueue and only when a cache entry already existed. No entry is
            // created for sessions that never had a lobby detection.
            _lobbyStates[sessionIdForLobbyCache] =
                cachedLobby with { Map = null, Mode = null };
        }
    }

    private async Task OnSemanticEventDetectedAsync(SemanticEventDetected e, CancellationToken ct)
    {
        // Private-match roster path. Runs BEFORE the lobby guard below, which
        // would drop it. Each roster read refreshes the cached bot count, keyed by
        // the same wire-normalized session id the lobby classification uses.
        if (string.Equals(e.SemanticType, LobbyRosterEventId, StringComparison.OrdinalIgnoreCase))
        {
            // Roster events never reach the category and confidence checks below, so their Score
            // and Category are not looked at.
            OnLobbyRosterRead(e);
            return;
        }

        // A null category leaves this null, which makes isLobbyNavigation false.
        var normalizedCategory = e.Category?.ToLowerInvariant();
        var isLobbyNavigation = normalizedCategory is not null
                                && NavigationCategories.Any(cat => string.Equals(normalizedCategory, cat, StringComparison.Ordinal))
                                && e.SemanticType is not null
                                && LobbyEventIds.Any(id => string.Equals(e.SemanticType, id, StringComparison.OrdinalIgnoreCase));

        // Any other semantic event, including lobby types under a non-navigation category, is
        // ignored here without logging.
        if (!isLobbyNavigation)
        {
            return;
        }

        // A weak detection must not flip the UI to in_lobby.
        if (e.Score < MinLobbyConfidence)
        {
            // Logged at debug level only. A weak hit leaves the cache untouched, so it does not
            // refresh LastEmitted either.
            _log.LogDebug(
                "Lobby detection below threshold: {Score:F2} < {Threshold:F2}",
                e.Score,
                MinLobbyConfidence);
            return;
        }

        // Detections without a session id all share the cache key "unknown".
        var sessionId = WireSessionId(e.SessionId ?? "unknown");
        var now = _clock.UtcNow;
        // last is null for a session with no cached entry. Every fallback and throttle comparison
        // below then treats it as no history.
        _lobbyStates.TryGetValue(sessionId, out var last);

        // Extract map/mode from event data if available.
        string? lobbyType = null;
        string? extractedMap = null;
        string? extractedMode = null;
        string? extractedModeVariant = null;
        var hasExtractedData = false;

        // With null Data, lobby type, map and mode all stay null. No cached values are copied, and
        // the evidence hints are not consulted.
        if (e.Data is not null)
        {
            // Prefer an explicit lobby_type.
            if (e.Data.TryGetValue("lobby_type", out var lt) && !string.IsNullOrEmpty(lt))
            {
                // The raw lobby_type only counts as extracted data when the normalizer returns a
                // non-null value.
                lobbyType = AnalysisLobbyTypes.Normalize(lt);
                if (lobbyType != null)
                {
                    hasExtractedData = true;
                }
            }

            if (e.Data.TryGetValue("map", out var map) && !string.IsNullOrEmpty(map))
            {
                extractedMap = map;
                hasExtractedData = true;
            }

            // Extract mode with optional variant.
            if (e.Data.TryGetValue("mode", out var mode) && !string.IsNullOrEmpty(mode))
            {
                extractedMode = mode;
                // The variant is read only when a mode is present, and is passed as given, even if
                // empty.
                extractedModeVariant = e.Data.TryGetValue("mode_variant", out var variant)
                    ? variant
                    : null;
                hasExtractedData = true;
            }

            // Fallback: copy extraction metadata from cached lobby state when THIS
            // event doesn't carry it.
            if (string.IsNullOrEmpty(lobbyType) && last?.HasExtractedData == true && !string.IsNullOrEmpty(last.LobbyType))
            {
                // Cached map/mode are reused only together with the cached lobby type, and only
                // when the cache says it once held extracted data. A fresh map or mode from this
                // event wins over the cached one.
                lobbyType = last.LobbyType;
                if (string.IsNullOrEmpty(extractedMap) && !string.IsNullOrEmpty(last.Map))
                {
                    extractedMap = last.Map;
                }
                if (string.IsNullOrEmpty(extractedMode) && !string.IsNullOrEmpty(last.Mode))
                {
                    extractedMode = last.Mode;
                }
            }
            else if (string.IsNullOrEmpty(lobbyType))
            {
                // Lobby-type hints from detection evidence.
                if (e.Data.TryGetValue("evidence.text.lobby_type", out var hintType))
                    lobbyType = AnalysisLobbyTypes.Normalize(hintType);
                else if (e.Data.TryGetValue("evidence.lobby_type", out hintType))
                    lobbyType = AnalysisLobbyTypes.Normalize(hintType);
            }
        }

        // Throttle: skip if same state within the lobby state TTL window.
        // Include extracted data in the guard so a "no map/mode" LobbyState doesn't suppress
        // a later event that does carry map/mode. A changed bot count is material too.
        if (last is not null
            && string.Equals(last.LobbyType, lobbyType, StringComparison.OrdinalIgnoreCase)
            && string.Equals(last.Map, extractedMap, StringComparison.OrdinalIgnoreCase)
            && string.Equals(last.Mode, extractedMode, StringComparison.OrdinalIgnoreCase)
            && last.LobbyBots == last.EmittedLobbyBots
            && now - last.LastEmitted < LobbyStateTtl)
        {
            // Suppressed when type, map and mode match case-insensitively and the bot count has
            // not changed since the last emit. For example, a repeat at 3 s after an emit at 0 s
            // is skipped, but at 6 s it is sent. A roster read in between changes LobbyBots and
            // forces an emit. Roster-created entries have LastEmitted at MinValue, so they are
            // never throttled by time.
            return;
        }

        // Bot counts are carried only when the lobby type is unknown or normalizes to
        // "private_match". Any other lobby type drops the cached count.
        var lobbyBots = lobbyType is null || AnalysisLobbyTypes.Normalize(lobbyType) == "private_match"
            ? last?.LobbyBots
            : null;
        // Written before the normalizer calls below. HasExtractedData stays true once any
        // detection for this session carried data, and storing the same count as both cached and
        // emitted resets the roster-change trigger.
        _lobbyStates[sessionId] = new LobbyState(lobbyType, extractedMap, extractedMode, now, hasExtractedData || last?.HasExtractedData == true, lobbyBots, lobbyBots);


        // The session id is already in wire form here, so it is used without another WireSessionId
        // call.
        var evt = new GameEvent
        {
            Type = GameEventType.GameStateChanged,
            SessionId = sessionId,
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["state"] = "in_lobby",
                ["game"] = _currentGameId,
                ["confidence"] = e.Score.ToString("F2")
            }
        };

        // Normalize map/mode names to their display form
        string? mapDisplay = null;
        // The cache keeps the raw map/mode values, and display names are produced only for the
        // outgoing message.
        if (!string.IsNullOrEmpty(extractedMap))
        {
            mapDisplay = await _normalizer.GetMapDisplayNameAsync(_currentGameId, extractedMap, ct);
        }

        string? modeDisplay = null;
        if (!string.IsNullOrEmpty(extractedMode))
        {
            modeDisplay = await _normalizer.GetModeDisplayNameAsync(_currentGameId, extractedMode, extractedModeVariant, ct);
        }

        // The lobby type is sent as extracted, falling back to the cache or to evidence hints, and
        // is left out when still empty.
        if (!string.IsNullOrEmpty(lobbyType))
        {
            evt.Metadata["lobby"] = lobbyType;
        }
        // Sent in invariant culture so the count is plain digits.
        if (lobbyBots is { } allocBots)
        {
            evt.Metadata["lobbyBots"] = allocBots.ToString(CultureInfo.InvariantCulture);
        }
        if (!string.IsNullOrEmpty(mapDisplay))
        {
            evt.Metadata["map"] = mapDisplay;
        }
        if (!string.IsNullOrEmpty(modeDisplay))
        {
            evt.Metadata["mode"] = modeDisplay;
        }

        // Preserve map/mode confidence if provided by the pipeline.
        if (e.Data is not null)
        {
            // Confidences arrive and are forwarded as the pipeline's own text, without
            // reformatting.
            if (e.Data.TryGetValue("map_conf", out var mapConf))
            {
                evt.Metadata["mapConfidence"] = mapConf;
            }
            if (e.Data.TryGetValue("mode_conf", out var modeConf))
            {
                evt.Metadata["modeConfidence"] = modeConf;
            }
        }

        // A policy version is copied whenever it is non-null, even if empty, unlike
        // OnMatchInfoUpdatedAsync, which also skips empty values.
        if (e.PolicyVersion is not null)
        {
            evt.Metadata["policyVersion"] = e.PolicyVersion;
        }

        // Preserve semantic type for diagnostics/routing.
        evt.Metadata["semanticType"] = e.SemanticType;

        // Each lobby state emitted here is always "in_lobby", whatever lobby type was found.
        await _sink.EnqueueAsync(evt, ct);

        _log.LogInformation(
            "Lobby detected -> UI state: in_lobby (type: {LobbyType}, map: {Map}, mode: {Mode}, confidence: {Score:F2})",
            lobbyType ?? "unknown",
            extractedMap ?? "null",
            extractedMode ?? "null",
            e.Score);
    }

    /// <summary>
    /// A `private_lobby_roster_read` semantic event carries the bot count and
    /// human count for the open lobby. Cache the bot count per session; the next
    /// lobby GameStateChanged carries it as `lobbyBots`. Ignores out-of-range
    /// values and empty rosters; humans are only used to confirm the roster.
    /// </summary>
    private void OnLobbyRosterRead(SemanticEventDetected e)
    {
        // Missing, unparseable, negative or greater-than-32 bot counts are dropped. For example,
        // "33" or "-1" leaves any cached count as it was.
        if (e.Data is null
            || !e.Data.TryGetValue("lobby_bots", out var botsText)
            || !int.TryParse(botsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bots)
            || bots < 0 || bots > 32)
        {
            return; // noise — leave the last good value in place
        }

        // A missing or unparseable human count is treated as 0.
        var humans = e.Data.TryGetValue("lobby_humans", out var humansText)
                     && int.TryParse(humansText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
            ? h
            : 0;
        // With 0 bots, 0 humans is rejected, but 0 bots and 3 humans is accepted and caches a bot
        // count of 0.
        if (bots + humans < 1)
        {
            return; // empty roster — confirms nothing
        }

        // Uses the same "unknown" fallback and wire form as lobby detections, so both paths share
        // one cache entry.
        var key = WireSessionId(e.SessionId ?? "unknown");
        // A new entry is marked "private_match" with no emitted bot count and a minimal timestamp,
        // so the next lobby detection sees a changed count and is not throttled. An existing entry
        // keeps everything except LobbyBots.
        _lobbyStates.AddOrUpdate(
            key,
            _ => new LobbyState("private_match", null, null, DateTimeOffset.MinValue,
                                false, bots, null),
            (_, last) => last with { LobbyBots = bots });
        _log.LogDebug("Private lobby roster: {Bots} bot(s), {Humans} player(s)", bots, humans);
    }

    /// <summary>
    /// A switch replaces the current game id, wipes every cached lobby state across all sessions,
    /// and sends idle for the old game followed by a session start for the new one on the same
    /// session id. ToGameId is stored as given, not passed through Canonicalize.
    /// </summary>
    private async Task OnGameSwitchRequestedAsync(GameSwitchRequested e, CancellationToken ct)
    {
        // Update current game ID
        _currentGameId = e.ToGameId;

        // Get display name for the new game
        var displayName = GameIdCanonicalizer.GetDisplayName(e.ToGameId);

        _log.LogInformation(
            "Game switched from {FromGame} to {ToGame} ({DisplayName}) due to {TriggeringEvent}",
            e.FromGameId,
            e.ToGameId,
            displayName,
            e.TriggeringEvent);

        // Clear all cached lobby states on game switch
        _lobbyStates.Clear();
        _log.LogDebug("Cleared lobby state cache due to game switch");

        // Emit state change to Idle for old game session
        var evt = new GameEvent
        {
            Type = GameEventType.GameStateChanged,
            SessionId = WireSessionId(e.SessionId),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["state"] = "idle",
                ["game"] = e.FromGameId
            }
        };
        // Carries FromGameId explicitly, because _currentGameId already holds the new game by this
        // point.
        await _sink.EnqueueAsync(evt, ct);

        // Announce the new game
        var gameStarted = new GameEvent
        {
            Type = GameEventType.GameSessionStarted,
            SessionId = WireSessionId(e.SessionId),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["gameName"] = displayName,
                ["switchFrom"] = e.FromGameId,
                ["switchTo"] = e.ToGameId,
                ["triggeringEvent"] = e.TriggeringEvent
            }
        };
        // "gameName" is the display name for ToGameId, and both ends of the switch plus the
        // triggering event are included.
        await _sink.EnqueueAsync(gameStarted, ct);
    }

    private async Task OnAudioWarningAsync(RuntimeAudioWarningEvent e, CancellationToken ct)
    {
        // Audio warnings carry no session, so SessionId is the literal "unknown" rather than
        // empty.
        var evt = new GameEvent
        {
            Type = GameEventType.AudioWarning,
            SessionId = "unknown",
            TsUnixMs = e.At.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["trackName"] = e.TrackName,
                ["reason"] = e.WarningReason
            }
        };

        // The configured device id is added only when present, so the UI can tell a missing device
        // id apart from an empty one.
        if (!string.IsNullOrEmpty(e.ConfiguredDeviceId))
        {
            evt.Metadata["configuredDeviceId"] = e.ConfiguredDeviceId;
        }

        await _sink.EnqueueAsync(evt, ct);
        _log.LogWarning("Audio warning for {TrackName}: {Reason}", e.TrackName, e.WarningReason);
    }

    private async Task OnRecordingFailedAsync(RecordingFailedEvent e, CancellationToken ct)
    {
        // Uses severity "error", while the capture, encoder and folder alerts here use "warning".
        // The reason falls back to the code name.
        var evt = new GameEvent
        {
            Type = GameEventType.AgentAlert,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["matchId"] = e.MatchId.ToString(),
                ["severity"] = "error",
                ["title"] = "Recording didn't start",
                ["errorCode"] = e.Code.ToString(),
                ["reason"] = e.Reason ?? e.Code.ToString(),
                ["failedAt"] = e.Timestamp.ToString("O")
            }
        };
        await _sink.EnqueueAsync(evt, ct);
        _log.LogWarning(
            "Recording failed alert ({Code}) for match {MatchId}: {Reason}",
            e.Code, e.MatchId, e.Reason);
    }

    /// <summary>
    /// Recording-skip visibility: a match was not recorded. Forward the skip to
    /// the Player so the user sees why there is no recording.
    /// </summary>
    private async Task OnMatchRecordingSkippedAsync(MatchRecordingSkipped e, CancellationToken ct)
    {
        // The game named on the skip event takes priority, with the current game id used only when
        // it is empty.
        var evt = new GameEvent
        {
            Type = GameEventType.RecordingSkipped,
            SessionId = WireSessionId(e.SessionId.ToString()),
            TsUnixMs = e.Timestamp.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = string.IsNullOrEmpty(e.Game) ? _currentGameId : e.Game,
                ["lobby"] = e.LobbyType,
                ["reason"] = e.Reason
            }
        };

        await _sink.EnqueueAsync(evt, ct);
        _log.LogInformation("Recording skipped ({Reason}) for a {LobbyType} match -> UI RECORDING_SKIPPED", e.Reason, e.LobbyType);
    }

    private async Task OnUploadHoldChangedAsync(UploadHoldChanged e, CancellationToken ct)
    {
        // Only the MatchRecording hold reason is mapped to a wire value. Any other reason is sent
        // as an empty string.
        var evt = new GameEvent
        {
            Type = GameEventType.UploadHoldChanged,
            SessionId = string.Empty,
            TsUnixMs = e.OccurredAt.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["held"] = e.Held ? "true" : "false",
                ["reason"] = e.Reason == UploadHoldReason.MatchRecording ? "match_recording" : string.Empty
            }
        };
        await _sink.EnqueueAsync(evt, ct);
    }

    /// <summary>
    /// The configured recordings folder was unavailable, so the match is saved in
    /// the backup folder. A calm in-app warning that says where items are kept.
    /// </summary>
    private async Task OnRecordingToFallbackFolderAsync(RecordingToFallbackFolderEvent e, CancellationToken ct)
    {
        // The reason text is built by RecordingsFolderCopy.Blocked from the configured and
        // fallback paths. SessionId is empty because the event carries none.
        var notice = new GameEvent
        {
            Type = GameEventType.AgentAlert,
            SessionId = string.Empty,
            TsUnixMs = e.At.ToUnixTimeMilliseconds(),
            Metadata =
            {
                ["game"] = _currentGameId,
                ["severity"] = "warning",
                ["title"] = "Saving to a backup folder",
                ["errorCode"] = "RecordingsFolderBlocked",
                ["reason"] = RecordingsFolderCopy.Blocked(e.ConfiguredPath, e.FallbackPath)
            }
        };
        await _sink.EnqueueAsync(notice, ct);
    }

}
