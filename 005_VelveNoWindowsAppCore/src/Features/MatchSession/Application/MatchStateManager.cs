using System.Globalization;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.Core.Domain.Constants;
using AnalysisLobbyTypes = VelveNo.Core.Domain.Constants.AnalysisLobbyTypes;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.Models.Mapping;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;
using Microsoft.Extensions.DependencyInjection;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Tracks current match state based on semantic events from the detection state machine.
/// This is the single source of truth for match-related data access and events.
/// </summary>
public sealed partial class MatchStateManager : IStartupParticipant, IAsyncDisposable, IMatchStateManager, IMatchStateProvider {
    public string Name => "Match State Manager";
    public StartupStages Stage => StartupStages.Consumers;
    public int Priority => 10;
    private const string PendingVariantKey = "mode_variant";

    /// <summary>
    /// The private-game invite code, carried from the read to the match row.
    /// </summary>
    internal const string PrivateGameCodeKey = "private_game_code";
    /// <summary>
    /// True when the private lobby's host ended it.
    /// </summary>
    internal const string EndedByHostKey = "ended_by_host";

    /// <summary>
    /// The live lobby's bot count, carried from the read to the match row.
    /// </summary>
    internal const string LobbyBotsKey = "lobby_bots";
    /// <summary>The lobby's human count.</summary>
    internal const string LobbyHumansKey = "lobby_humans";

    /// <summary>
    /// Marks a lobby header the read could not name.
    /// </summary>
    internal const string LobbyHeaderUnrecognizedKey = "lobby_header_unrecognized";

    /// <summary>
    /// Upper bound on the live bot count. A value outside [0, 32] is an OCR misread and is dropped.
    /// </summary>
    internal const int MaxLobbyBots = 32;

    private readonly object _stateLock = new();
    private readonly IEventBus _eventBus;
    private readonly IClock _clock;
    private readonly ILogger<MatchStateManager> _logger;
    private readonly MatchStateOptions _options;

    private readonly IDetectionPolicyProvider _policyProvider;
    private readonly IServiceScopeFactory _serviceScopeFactory;
    private readonly ICatalogProvider _catalogProvider;
    private MatchState? _currentMatch;
    /// <summary>
    /// The match whose end-of-match lifecycle intents this instance has already
    /// emitted. Plain memory, never persisted.
    /// </summary>
    private MatchId? _lifecycleIntentsEmittedFor;
    private GamePhase? _phase;

    /// <summary>
    /// When InMatch was first entered (reset on leaving). Read under _stateLock.
    /// </summary>
    private DateTimeOffset? _inMatchSince;
    /// <summary>
    /// The match that was discarded; its end seals nothing and opens no
    /// finalization window. Guarded by _stateLock.
    /// </summary>
    private MatchId? _discardedMatchId;
    private string? _pendingGameName;
    private MatchStateSnapshot? _sealedSnapshot;
    private readonly Dictionary<string, object> _pendingMatchData = new();
    private readonly Dictionary<int, int> _teamScoreReads = new();
    private readonly Dictionary<int, int> _oppScoreReads = new();
    /// <summary>
    /// When the pending lobby type was last read. Cleared when the game session ends.
    /// </summary>
    private DateTimeOffset? _pendingLobbyTypeReadAt;
    /// <summary>
    /// A recognized-format lobby header the read could not place, with the moment
    /// it was last seen. Read under _stateLock like _pendingLobbyTypeReadAt.
    /// </summary>
    private DateTimeOffset? _unrecognizedLobbyHeaderAt;
    private string? _unrecognizedLobbyHeader;
    private MatchId? _fallbackWithheldFor;
    
    // Ending SR capture state (deferred until scoreboard visible)
    private PendingEndingSRCapture? _pendingEndingSRCapture;

    private int _endingSrCandidate;
    private int _endingSrStreak;
    private (Guid MatchGuid, int EndingSR, float Confidence)? _heldEndingSr;

    #region Private Fields - Score Tracking Hysteresis
    private int? _teamScoreCandidate;
    private int _teamScoreCandidateStreak;
    private int? _oppScoreCandidate;
    private int _oppScoreCandidateStreak;
    private bool _teamScoreRejectionLogged = false;
    private bool _oppScoreRejectionLogged = false;
    private ScoreTimelineBuilder _scoreTimeline;
    #endregion

    #region Private Fields - Timers and Detection
    private Timer? _debounceTimer;
    private Timer? _timeoutTimer;
    private int _detectionSequence = 0;
    private volatile bool _disposed = false;
    #endregion

    #region Private Fields - Statistics and Versioning
    private long _stateVersion = 0;
    private int _totalMatchesStarted = 0;
    private int _totalMatchesEnded = 0;
    private int _totalMatchesAbandoned = 0;
    private int _falsePositives = 0;
    #endregion

    #region Event Subscription Handles
    private IDisposable? _semanticEventSubscription;
    private IDisposable? _phaseChangedSubscription;
    private IDisposable? _sealFactsSubscription;
    private IDisposable? _recordingFinalizedSubscription;
    private IDisposable? _recordingStoppedSubscription;
    private IDisposable? _matchFinalizedSubscription;
    private IDisposable? _gameSwitchRequestedSubscription;
    private IDisposable? _matchAbortSubscription;
    private IDisposable? _recordingStartedSubscription;
    private IDisposable? _gameSessionEndedSubscription;
    private volatile bool _started = false;
    #endregion

    #region Constructor
    public MatchStateManager(IEventBus eventBus, IClock clock, ILogger<MatchStateManager> logger, MatchStateOptions options, IDetectionPolicyProvider policyProvider, IServiceScopeFactory serviceScopeFactory, ICatalogProvider catalogProvider) {
        _eventBus = eventBus;
        _clock = clock;
        _logger = logger;
        _options = options;
        _policyProvider = policyProvider;
        _serviceScopeFactory = serviceScopeFactory;
        _catalogProvider = catalogProvider;
    }
    #endregion

    #region Semantic Event Handlers (Detection-Driven)

    /// <summary>
    /// Handles session end - finalizes any pending or active match.
    /// Cleans up match state and marks as abandoned if needed.
    /// </summary>
    public async Task OnSessionEndingAsync(CancellationToken ct = default) {
        if (_disposed)
            return;

        MatchState? matchState;
        lock (_stateLock) {
            // The match is taken and cleared in one locked step, so a second concurrent session
            // end finds null and returns without abandoning the same match twice.
            matchState = _currentMatch;
            if (matchState == null)
                return;

            // Clear match state
            _currentMatch = null;
            _debounceTimer?.Dispose();
            _timeoutTimer?.Dispose();
            _sealedSnapshot = null; // Clear sealed snapshot on session end
            ResetScoreLatch();
        }

        try {
            // Publishing and counting happen outside the lock so the awaited publish never holds
            // _stateLock.
            if (matchState.State == MatchLifecycleState.Started) {
                // Active match - mark as abandoned
                var now = _clock.UtcNow;
                // StartedTime is read with .Value here; a Started match is expected to carry a
                // start time, and a missing one would throw into the catch below and be logged.
                var elapsed = now - matchState.StartedTime.Value;

                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((ILogger)(object)_logger,
                    "Session ending with active match {MatchId} - abandoning (elapsed: {Elapsed})",
                    matchState.MatchId, elapsed);

                // Emit match abandoned event
                var abandonedEvent = new MatchAbandoned(
                    SessionId: matchState.SessionId,
                    MatchId: matchState.MatchId,
                    Reason: MatchAbandonReason.UserExitedGame,
                    ElapsedTime: elapsed,
                    PartialRecordingSaved: false,
                    Timestamp: now,
                    EventId: Guid.NewGuid(),
                    Version: 1,
                    CorrelationId: matchState.MatchId.Value);

                await _eventBus.PublishAsync(abandonedEvent, ct).ConfigureAwait(false);
                // The counter is only bumped after a successful publish; a failed publish goes to
                // the catch and leaves the count unchanged.
                _totalMatchesAbandoned++;
            } else if (matchState.State == MatchLifecycleState.Pending) {
                // Pending match that never confirmed - likely false positive
                _falsePositives++;

                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug((ILogger)(object)_logger,
                    "Session ending with pending match {MatchId} - likely false positive",
                    matchState.MatchId);
            }
        } catch (Exception ex) {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError((ILogger)(object)_logger, ex,
                "Error while handling OnSessionEndingAsync for match cleanup");
        }
    }

    /// <summary>
    /// Emits the once-per-match end-time lifecycle intents: SealMatchFacts then
    /// OpenFinalizationWindow. Each match emits at most one pair, keyed by this
    /// instance's own guard. The guard flips before either emit so two concurrent end
    /// signals can never double-seal; if the emit fails, the flip is reverted so
    /// recovery can retry. <paramref name="window"/> overrides the policy-derived
    /// OpenFinalizationWindow duration; null reads the game policy.
    /// </summary>
    private async Task EmitEndOfMatchIntentsAsync(GameSessionId sessionId, MatchId matchId, string? gameName, TimeSpan? window, CancellationToken ct) {
        lock (_stateLock) {
            if (_lifecycleIntentsEmittedFor == matchId) {
                _logger.LogDebug(
                    "Lifecycle intents already emitted for match {MatchId}; not sealing or opening a second window",
                    matchId);
                return;
            }
            // A discarded match is checked after the already-emitted guard, so a discarded match
            // never takes the guard and emits nothing at all.
            if (_discardedMatchId == matchId) {
                _logger.LogInformation(
                    "Match {MatchId} was discarded - its end seals nothing and opens no finalization window",
                    matchId);
                return;
            }
            // The guard is taken under the lock before any await, so a second end signal for the
            // same match returns at the first check instead of sealing twice.
            _lifecycleIntentsEmittedFor = matchId;
        }

        // Both intents carry the same timestamp, so the window opens at the moment the facts were
        // sealed.
        var now = _clock.UtcNow;
        TimeSpan finalizationDuration;
        try {
            await _eventBus.PublishAsync(
                new SealMatchFacts(
                    sessionId, matchId, Timestamp: now,
                    EventId: Guid.NewGuid(),
                    CorrelationId: matchId.Value,
                    CausationId: null),
                ct);

            // The window duration is read only after SealMatchFacts has been published, so a slow
            // policy lookup delays the window intent but never the seal.
            finalizationDuration = window ?? await ReadFinalizationDurationAsync(gameName, ct);

            await _eventBus.PublishAsync(
                new OpenFinalizationWindow(
                    sessionId, matchId, Duration: finalizationDuration, Timestamp: now,
                    EventId: Guid.NewGuid(),
                    CorrelationId: matchId.Value,
                    CausationId: null),
                ct);
        } catch {
            lock (_stateLock) {
                // Revert only while the guard still belongs to THIS match.
                if (_lifecycleIntentsEmittedFor == matchId) {
                    _lifecycleIntentsEmittedFor = null;
                }
            }
            // The exception is rethrown after the revert, so the caller still sees the failure
            // while a later end signal can retry the emit.
            throw;
        }

        _logger.LogInformation(
            "Emitted SealMatchFacts and OpenFinalizationWindow (duration: {Duration}ms) intents for match {MatchId}",
            finalizationDuration.TotalMilliseconds, matchId);
    }

    /// <summary>
    /// Reads the finalization window duration from the DetectionPolicy for the given game.
    /// Falls back to 15 seconds if policy unavailable or timeout not configured.
    /// Uses confirming_match_end state timeout as the source of truth.
    /// </summary>
    private async Task<TimeSpan> ReadFinalizationDurationAsync(string? gameName, CancellationToken ct) {
        var finalizationDuration = TimeSpan.FromSeconds(15); // Default

        try {
            // Fetch the policy for the current game
            var context = DetectionContext.FromEnvironment();
            var policy = await _policyProvider.GetPolicyAsync(gameName, context, ct);

            if (policy?.StateMachine?.States != null) {
                // Extract confirming_match_end timeout from policy
                if (policy.StateMachine.States.TryGetValue("confirming_match_end", out var confirmingState) &&
                    confirmingState.Timeout.HasValue) {
                    finalizationDuration = confirmingState.Timeout.Value;
                    _logger.LogDebug(
                        "Using finalization duration from {GameName} detection policy: {Duration}ms",
                        gameName, finalizationDuration.TotalMilliseconds);
                } else {
                    _logger.LogDebug(
                        "No timeout defined for confirming_match_end state in {GameName} policy, using default: {Duration}s",
                        gameName, finalizationDuration.TotalSeconds);
                }
            } else {
                _logger.LogDebug(
                    "Detection policy not available for {GameName}, using default finalization duration: {Duration}s",
                    gameName, finalizationDuration.TotalSeconds);
            }
        } catch (Exception ex) {
            _logger.LogWarning(ex,
                "Failed to read finalization duration from policy, using default: {Duration}s",
                finalizationDuration.TotalSeconds);
        }

        return finalizationDuration;
    }
    #endregion

    #region Observable Subscription Handlers

    /// <summary>
    /// Event handler for semantic event subscription.
    /// Filters events relevant to current match and updates match state if matched.
    /// </summary>
    /// <param name="e">The semantic event that was detected</param>
    /// <param name="ct">Cancellation token</param>
    private async Task OnSemanticEventDetectedAsync(SemanticEventDetected e, CancellationToken ct) {
        // Check if this is a match event that should update match state
        var isMatchEvent = e.Category == "match";
        // Lobby events pass the filter even without any match-data keys, so lobby reads reach
        // ApplySemanticEvent before a match exists.
        var isLobbyEvent = e.SemanticType == "lobby_detected" || e.SemanticType == "lobby_expected";
        // Per-read probe telemetry must reach ApplySemanticEvent regardless of whether
        // the current match already carries the value.
        var isProbeTelemetry = IsTelemetryEvent(e);
        // Any event carrying one of these keys is applied regardless of its category, so a
        // non-match event can still update map, mode or lobby details.
        var hasMatchData = e.Data.ContainsKey("map") || e.Data.ContainsKey("mode")
            || e.Data.ContainsKey("lobby_type") || e.Data.ContainsKey("external_match_id")
            || e.Data.ContainsKey(PrivateGameCodeKey) || e.Data.ContainsKey(EndedByHostKey)
            || e.Data.ContainsKey(LobbyBotsKey)
            || e.Data.ContainsKey(LobbyHeaderUnrecognizedKey);

        if (!isMatchEvent && !isLobbyEvent && !hasMatchData && !isProbeTelemetry) {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(
                (ILogger)(object)_logger,
                "MatchStateManager ignoring event {Type} - not relevant to match lifecycle",
                e.SemanticType);
            return;
        }

        await ApplySemanticEventAsync(e, ct);

        // Ground war guard: only map/mode reads can introduce ground_war.
        if ((e.Data.ContainsKey("map") || e.Data.ContainsKey("mode"))) {
            // Runs after the read is applied, so the ground war check sees the newly stored map or
            // mode.
            await DiscardIfGroundWarAsync(ct);
        }

        // Handle match end - emit the once-per-match lifecycle intents
        if (e.SemanticType == "match_ended" && _currentMatch != null) {
            await EmitEndOfMatchIntentsAsync(
                _currentMatch.SessionId, _currentMatch.MatchId, _currentMatch.Game, null, ct);
        }
    }

    #endregion

    #region State Access

    public MatchStateSnapshot? GetCurrentState() {
        // A qpc value of 0 with a frequency of 1 marks a snapshot taken without a
        // performance-counter reading.
        return TakeSnapshot(0, 1);
    }

    public MatchStateSnapshot? TakeSnapshot(long qpcNow, long qpcFreq) {
        lock (_stateLock) {
            if (_currentMatch == null)
                return null;

            _logger.LogInformation(
                "[DEBUG] Taking snapshot of match {MatchId}: InputType={InputType}, ControllerName={ControllerName}, DurationMs={DurationMs}",
                _currentMatch.MatchId,
                _currentMatch.InputType ?? "NULL",
                _currentMatch.ControllerName ?? "NULL",
                _currentMatch.DurationMs?.ToString() ?? "NULL");

            // Every snapshot takes a new version, even when nothing changed, so versions order
            // snapshots rather than state changes.
            var version = Interlocked.Increment(ref _stateVersion);
            return new MatchStateSnapshot(
                _currentMatch.SessionId,
                _currentMatch.MatchId,
                _currentMatch.Game,
                _currentMatch.GameMode,
                _currentMatch.MapName,
                _currentMatch.ModeId,
                _currentMatch.MapConfidence.GetValueOrDefault(),
                _currentMatch.ModeConfidence.GetValueOrDefault(),
                _currentMatch.PolicyVersion ?? "unknown",
                _currentMatch.ExternalMatchId,
                version,
                _clock.UtcNow,
                qpcNow,
                qpcFreq,
                _currentMatch.MatchResult,
                _currentMatch.TeamScore,
                _currentMatch.OpposingTeamScore,
                _currentMatch.LobbyType,
                _currentMatch.StartingSkillRating,
                _currentMatch.EndingSkillRating,
                _currentMatch.InputType,
                _currentMatch.ControllerName,
                _currentMatch.DurationMs,
                _currentMatch.State,
                _currentMatch.StartedTime,
                _currentMatch.EndedTime,
                _currentMatch.LastSemanticUpdate,
                _currentMatch.DetectionCount,
                _currentMatch.LastConfidence,
                CurrentScoreTimeline(),
                _currentMatch.ModeVariant,
                _currentMatch.PrivateGameCode,
                _currentMatch.EndedByHost,
                _currentMatch.LobbyBots);
        }
    }

    public void SetGameName(string gameName) {
        lock (_stateLock) {
            _pendingGameName = gameName;
            // Only a match still named "unknown" takes the game name; a match whose game is
            // already set keeps it.
            if (_currentMatch != null && _currentMatch.Game == "unknown") {
                var modeId = ResolveModeId(gameName, _currentMatch.GameMode);
                // The map's catalog override is reapplied once the game is known, because
                // StoredModeOnMap skips the catalog while the game is unknown.
                _currentMatch = WithMapModeOverride(_currentMatch with {
                    Game = gameName,
                    ModeId = modeId ?? _currentMatch.ModeId
                });
                _logger.LogDebug("Match {MatchId} game name set to: {Game}", _currentMatch.MatchId, gameName);
            }
        }
    }

    #endregion

    #region Read Helpers

    /// <summary>
    /// The lobby's bot count, or null when it is missing, out of range, or the lobby
    /// holds neither bots nor humans.
    /// </summary>
    private static int? ReadLobbyBots(IReadOnlyDictionary<string, string> data) {
        // Missing, unparsable or out-of-range counts are all dropped; for example "40" exceeds
        // MaxLobbyBots and yields null.
        if (!data.TryGetValue(LobbyBotsKey, out var botsText)
            || !int.TryParse(botsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bots)
            || bots < 0 || bots > MaxLobbyBots) {
            return null;
        }

        // A missing or unparsable human count counts as zero, so "0" bots with no human count
        // yields null, while "3" bots alone yields 3.
        var humans = data.TryGetValue(LobbyHumansKey, out var humansText)
            && int.TryParse(humansText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedHumans)
            ? parsedHumans
            : 0;
        // A lobby of zero bots and zero humans is taken as an empty read, not as a real lobby.
        if (bots + humans < 1) {
            return null;
        }
        return bots;
    }

    private static string? ReadPrivateGameCode(IReadOnlyDictionary<string, string> data) {
        if (!data.TryGetValue(PrivateGameCodeKey, out var code)) {
            return null;
        }
        return PrivateGameCodes.Normalize(code);
    }

    private static string? ReadModeVariant(IReadOnlyDictionary<string, string> data) {
        if (!data.TryGetValue(PendingVariantKey, out var variant) || string.IsNullOrWhiteSpace(variant)) {
            return null;
        }
        // Variants are stored trimmed and lower-cased, so " Hardcore " and "hardcore" compare
        // equal later.
        return variant.Trim().ToLowerInvariant();
    }

    private static bool IsLoadScreenModeRead(IReadOnlyDictionary<string, string> data) {
        return LoadScreenModeEvidence.Any(data.ContainsKey);
    }

    private string? ResolveModeId(string? game, string? rawMode) {
        // "unknown" in any casing counts as no mode and resolves to null.
        if (string.IsNullOrWhiteSpace(rawMode) || string.Equals(rawMode, "unknown", StringComparison.OrdinalIgnoreCase)) {
            return null;
        }
        // A null game is canonicalized from an empty string; an empty or "unknown" result resolves
        // no mode id.
        var canonicalGame = GameIdCanonicalizer.Canonicalize(game ?? string.Empty);
        if (string.IsNullOrWhiteSpace(canonicalGame) || canonicalGame == "unknown") {
            return null;
        }
        return _catalogProvider.Resolve(rawMode, canonicalGame, CatalogEntityKind.Mode)?.Id;
    }

    private string? StoredModeOnMap(string? game, string? map, string? mode) {
        if (string.IsNullOrWhiteSpace(map) || string.IsNullOrWhiteSpace(mode) || string.Equals(mode, "unknown", StringComparison.OrdinalIgnoreCase)) {
            // Without a map, a usable mode or a known game, the read mode is stored unchanged.
            return mode;
        }
        var canonicalGame = GameIdCanonicalizer.Canonicalize(game ?? string.Empty);
        if (string.IsNullOrWhiteSpace(canonicalGame) || canonicalGame == "unknown") {
            return mode;
        }
        return _catalogProvider.GetMapModeOverride(map, mode, canonicalGame) ?? mode;
    }

    /// <summary>
    /// Applies the map's catalog mode override to the match, when the catalog has one.
    /// </summary>
    private MatchState WithMapModeOverride(MatchState match) {
        var storedMode = StoredModeOnMap(match.Game, match.MapName, match.GameMode);
        // Ordinal equality means no override applied, so the same instance is returned and nothing
        // is logged.
        if (string.Equals(storedMode, match.GameMode, StringComparison.Ordinal)) {
            return match;
        }
        _logger.LogInformation(
            "Match {MatchId}: mode {Mode} read on {Map} is stored as {StoredMode} (the map's catalog mode_overrides)",
            match.MatchId, match.GameMode, match.MapName, storedMode);
        return match with {
            GameMode = storedMode,
            ModeId = ResolveModeId(match.Game, storedMode) ?? storedMode
        };
    }

    public bool HasDetectedData(string? field) {
        lock (_stateLock) {
            if (_currentMatch == null)
                return false;

            // Field names match in any casing; an unknown or null field name reports false.
            return field?.ToLowerInvariant() switch {
                "map" => !string.IsNullOrWhiteSpace(_currentMatch.MapName),
                "mode" => !string.IsNullOrWhiteSpace(_currentMatch.GameMode) && _currentMatch.GameMode != "unknown",
                "starting_sr" => _currentMatch.StartingSkillRating.HasValue,
                "ending_sr" => _currentMatch.EndingSkillRating.HasValue,
                "result" => !string.IsNullOrWhiteSpace(_currentMatch.MatchResult),
                "lobby_type" => !string.IsNullOrWhiteSpace(_currentMatch.LobbyType),
                _ => false
            };
        }
    }

    #endregion

    #region Lobby Type

    public string? GetDetectedLobbyType() {
        lock (_stateLock) {
            // Priority order: the lobby type on the match, then a fresh pending read, then the
            // game's fallback.
            var detected = AnalysisLobbyTypes.Normalize(_currentMatch?.LobbyType);
            if (detected != null) {
                return detected;
            }

            var pending = PendingLobbyTypeLocked();
            if (pending != null) {
                return pending;
            }

            // An unrecognized header, or a match whose fallback was withheld, gets no fallback.
            if (UnrecognizedLobbyHeaderLocked() != null
                || (_currentMatch != null && _fallbackWithheldFor == _currentMatch.MatchId)) {
                return null;
            }

            // Before a match exists the fallback uses the game name set through SetGameName.
            return ResolveFallbackLobbyType(_currentMatch?.Game ?? _pendingGameName);
        }
    }

    private string? UnrecognizedLobbyHeaderLocked() {
        if (_unrecognizedLobbyHeaderAt is not { } seenAt) {
            return null;
        }
        var age = _clock.UtcNow - seenAt;
        // A timestamp in the future, from a clock step backwards, is treated like an expired one.
        if (age < TimeSpan.Zero || age > UnrecognizedLobbyHeaderWindow) {
            return null;
        }
        return _unrecognizedLobbyHeader;
    }

    public string? GetLobbyTypeOnScreen() {
        lock (_stateLock) {
            var pending = PendingLobbyTypeLocked();
            if (pending != null) {
                return pending;
            }
        }
        // The lock is released before this call; GetDetectedLobbyType takes it again itself.
        return GetDetectedLobbyType();
    }

    private void SetPendingLobbyTypeLocked(string canonicalLobbyType) {
        _pendingMatchData["lobby_type"] = canonicalLobbyType;
        // Every read refreshes the timestamp, so the age is measured from the latest sighting, not
        // the first.
        _pendingLobbyTypeReadAt = _clock.UtcNow;
    }

    /// <summary>
    /// The pending lobby type, dropped once it is older than PendingLobbyTypeMaxAge.
    /// </summary>
    private string? PendingLobbyTypeLocked() {
        if (!_pendingMatchData.TryGetValue("lobby_type", out var lobbyType)) {
            return null;
        }

        // A pending value with no recorded read time is treated as age zero and never expires.
        var age = _pendingLobbyTypeReadAt is { } readAt ? _clock.UtcNow - readAt : TimeSpan.Zero;
        if (age > PendingLobbyTypeMaxAge) {
            // Expiry removes the value, so this getter can change state even though it is called
            // as a read.
            _pendingMatchData.Remove("lobby_type");
            _logger.LogInformation(
                "Dropped the pending lobby type {LobbyType}: last read {AgeSeconds:F0} s ago, longer than {MaxAgeSeconds:F0} s, so it describes a lobby already left",
                lobbyType, age.TotalSeconds, PendingLobbyTypeMaxAge.TotalSeconds);
            return null;
        }
        return AnalysisLobbyTypes.Normalize(lobbyType?.ToString());
    }

    private Task OnGameSessionEndedAsync(GameSessionEnded e, CancellationToken ct) {
        lock (_stateLock) {
            // All pending reads are cleared at session end, not just the lobby type, so a variant
            // read in one session cannot leak into the next.
            if (_pendingMatchData.Count > 0) {
                _logger.LogInformation(
                    "Game session {SessionId} ended: cleared {Count} pending lobby reads (lobby type {LobbyType})",
                    e.SessionId, _pendingMatchData.Count,
                    _pendingMatchData.TryGetValue("lobby_type", out var lobbyType) ? lobbyType : "none");
                _pendingMatchData.Clear();
            }
            _pendingLobbyTypeReadAt = null;
            _unrecognizedLobbyHeaderAt = null;
            _unrecognizedLobbyHeader = null;
        }
        return Task.CompletedTask;
    }

    public string? GetDetectedModeVariant() {
        lock (_stateLock) {
            var variant = _currentMatch?.ModeVariant;
            if (variant != null) {
                return variant;
            }
            // Falls back to the pending variant read before the match began, when the match itself
            // has none.
            return _pendingMatchData.TryGetValue(PendingVariantKey, out var pendingVariant) ? pendingVariant?.ToString() : null;
        }
    }

    #endregion

}
