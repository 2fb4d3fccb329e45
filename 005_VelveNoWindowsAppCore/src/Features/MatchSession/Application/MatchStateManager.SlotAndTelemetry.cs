using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Extensions.Logging;
using VelveNo.Core.Domain.Constants;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

public sealed partial class MatchStateManager : IStartupParticipant, IAsyncDisposable, IMatchStateManager, IMatchStateProvider
{
    /// <summary>
    /// Reads the live match first; before any match exists, falls back to the buffered lobby-bots
    /// reading, and only when it was stored as an int.
    /// </summary>
    public int? GetDetectedLobbyBots()
    {
        lock (_stateLock)
        {
            return _currentMatch?.LobbyBots
                ?? (_pendingMatchData.TryGetValue(LobbyBotsKey, out var bots) && bots is int b ? b : null);
        }
    }

    /// <summary>
    /// Resolve the default lobby type for <paramref name="game"/> from its detection policy's
    /// <c>FallbackLobbyType</c> — the lobby type assigned when none is detected before match start.
    /// Returns null when the game is unknown or the policy declares no fallback. Must never throw:
    /// derived data must not crash the manager.
    /// </summary>
    private string? ResolveFallbackLobbyType(string? game)
    {
        // "unknown" is the placeholder game name StartMatch uses when no game was pending, so it
        // has no policy to look up.
        if (string.IsNullOrWhiteSpace(game) || game == "unknown")
        {
            return null;
        }

        try
        {
            if (_policyProvider.TryGetPolicy(game, DetectionContext.FromEnvironment(), out var policy))
            {
                return AnalysisLobbyTypes.Normalize(policy?.FallbackLobbyType);
            }
        }
        catch (Exception ex)
        {
            // Logged at debug and swallowed so a failing policy lookup leaves the match without a
            // fallback lobby type instead of aborting StartMatch.
            _logger.LogDebug(ex,
                "Fallback lobby type lookup failed for {Game}; treating as unknown", game);
        }

        return null;
    }

    public void SetInputMetadata(string inputType, string? controllerName)
    {
        lock (_stateLock)
        {
            if (_currentMatch != null)
            {
                _currentMatch = _currentMatch with { InputType = inputType, ControllerName = controllerName };
                _logger.LogInformation(
                    "Match {MatchId} input metadata set: Type={InputType}, Controller={ControllerName}",
                    _currentMatch.MatchId,
                    inputType,
                    controllerName ?? "None");
            }
            else
            {
                _logger.LogWarning("SetInputMetadata called but no active match");
            }
        }
    }

    public void SetDuration(int durationMs)
    {
        lock (_stateLock)
        {
            if (_currentMatch != null)
            {
                _currentMatch = _currentMatch with { DurationMs = durationMs };
                _logger.LogInformation(
                    "Match {MatchId} duration set: {DurationMs}ms",
                    _currentMatch.MatchId,
                    durationMs);
                _logger.LogInformation(
                    "[DEBUG] Match {MatchId} after SetDuration: InputType={InputType}, ControllerName={ControllerName}, DurationMs={DurationMs}",
                    _currentMatch.MatchId,
                    _currentMatch.InputType ?? "NULL",
                    _currentMatch.ControllerName ?? "NULL",
                    _currentMatch.DurationMs?.ToString() ?? "NULL");
            }
            else
            {
                _logger.LogWarning("SetDuration called but no active match");
            }
        }
    }

    /// <summary>
    /// The recording for this match ended while it was still live. Finalization may still arrive later, so the
    /// match is only flagged as recording-stopped; a later StartMatch may then take the slot instead of being
    /// ignored.
    /// </summary>
    public void MarkRecordingStopped(MatchId recordingMatchId)
    {
        lock (_stateLock)
        {
            if (_currentMatch == null)
            {
                return;
            }

            // A notice for a different match leaves a live match with its own recording untouched;
            // one with no recording is still flagged, so the next StartMatch can replace it.
            if (_currentMatch.MatchId != recordingMatchId && _currentMatch.RecordingStarted)
            {
                return;
            }

            // The flag is what lets the next StartMatch replace this match rather than be ignored.
            _currentMatch = _currentMatch with { RecordingStopped = true };
            // Arm the ending-SR capture against the recording's last moment, unless finalization already
            // sealed this match.
            if (_currentMatch.MatchId == recordingMatchId
                && _sealedSnapshot?.MatchId != recordingMatchId)
            {
                // Only armed for the match this recording belonged to; arming it for a different
                // live match would bind that match's frames to the wrong recording.
                ArmEndingSrCaptureIfRanked(_currentMatch, _clock.UtcNow);
            }

            _logger.LogDebug(
                "Match {MatchId}: recording stopped, finalization queued",
                _currentMatch.MatchId);
        }
    }

    /// <summary>
    /// Release a match whose recording never started while it was still live, so the next recording start does
    /// not inherit its context. What the never-recorded match knew (map, mode, lobby type, starting SR, policy
    /// version) is handed to the next match as pending data, unless the match had already ended or was already
    /// finalized; then it is released without handing anything over. Nothing happens when a different match
    /// holds the slot or the match's recording has already stopped.
    /// </summary>
    public void ReleaseUnrecordedMatch(MatchId matchId)
    {
        lock (_stateLock)
        {
            var match = _currentMatch;
            // A stopped recording means the match did record something, so it is left for
            // finalization; a different id means another match now owns the slot.
            if (match == null || match.MatchId != matchId || match.RecordingStopped)
            {
                return;
            }

            // Either an end time or a sealed snapshot for this id counts as ended, since
            // finalization may have sealed the match before EndedTime was written back.
            var alreadyEnded = match.EndedTime != null || _sealedSnapshot?.MatchId == matchId;

            // Hand over what the match knew - it is unrecorded, so it can no longer become its own
            // session row. A match that had already ended hands over nothing.
            if (!alreadyEnded)
            {
                // Map confidence is handed over together with the name, so StartMatch can restore
                // both; without a map, a stale confidence would be left behind with no map.
                if (match.MapName != null)
                {
                    SetPendingData("map", match.MapName);
                    SetPendingData("map_conf", match.MapConfidence);
                }

                // Game mode follows map's pattern: the last known value, without a confidence gate.
                if (match.GameMode != "unknown")
                {
                    SetPendingData("mode", match.GameMode);
                    SetPendingData("mode_conf", match.ModeConfidence);
                    // The variant is written even when null, so an older buffered variant cannot
                    // outlive the mode it belonged to.
                    SetPendingData(PendingVariantKey, match.ModeVariant);
                }

                var cleanedLobbyType = AnalysisLobbyTypes.Normalize(match.LobbyType);
                // A lobby type already buffered for the next match came from a newer detection and
                // is kept over this older one.
                if (cleanedLobbyType != null && !_pendingMatchData.ContainsKey("lobby_type"))
                {
                    // Through the mechanism seam, not a direct write
                    SetPendingLobbyTypeLocked(cleanedLobbyType);
                }

                if (match.StartingSkillRating is int startingSr)
                {
                    SetPendingData("starting_sr", startingSr);
                    // Stored as 0 when unknown; StartMatch parses it back as a float, so a null
                    // here would leave the confidence unset.
                    SetPendingData("starting_sr_conf", match.StartingSRConfidence ?? 0f);
                }

                SetPendingData("policy_version", match.PolicyVersion);
            }

            _logger.LogInformation(
                "Recording start for match {MatchId} recorded nothing - released it ({What})",
                matchId,
                alreadyEnded ? "it had ended" : "what it knew is kept for the next start");

            // The slot is emptied before the debounce reset so the next recording start begins a
            // fresh match instead of reusing this one.
            _currentMatch = null;
            if (_sealedSnapshot?.MatchId == matchId)
            {
                // Only a snapshot for this match is dropped; one sealed for another match stays
                // for its own finalization.
                _sealedSnapshot = null;
            }

            ResetDebounceState();
        }
    }

    public void StartMatch(MatchId matchId, GameSessionId sessionId)
    {
        lock (_stateLock)
        {
            if (_currentMatch != null)
            {
                // A stopped match here is a graceful stop whose finalization is still pending: let it complete and
                // let the new match proceed instead of stalling new detections. Live matches still win the slot unchanged.
                if (!_currentMatch.RecordingStopped)
                {
                    // A live match keeps the slot; the new start is dropped, not queued, so any
                    // call that matters has to arrive after the slot is released.
                    _logger.LogDebug(
                        "Match {ExistingMatchId} already active, ignoring StartMatch for {NewMatchId}",
                        _currentMatch.MatchId,
                        matchId);
                    return;
                }

                _logger.LogInformation(
                    "Match {PreviousMatchId} ended with its recording stopped (finalizing in the background) - starting match {NewMatchId}",
                    _currentMatch.MatchId,
                    matchId);
                // The stopped match is dropped from the slot here; its finalization goes on in the
                // background with no further link to this state.
                _currentMatch = null;
                ResetDebounceState();
            }

            var now = _clock.UtcNow;
            var game = _pendingGameName ?? "unknown";
            var mode = "unknown";
            string? variant = null;
            string? mapName = null;
            float? modeConfidence = null;
            float? mapConfidence = null;
            string? lobbyType = null;
            string? privateGameCode = null;
            int? lobbyBots = null;
            string? policyVersion = null;
            int? startingSr = null;
            float? startingSrConf = null;

            // Apply any pending data that was detected before StartMatch was called.
            if (_pendingMatchData.Count > 0)
            {
                if (_pendingMatchData.TryGetValue("mode", out var pendingMode) && pendingMode != null)
                {
                    // Pending values are stored as objects and read back through ToString, so both
                    // strings and boxed numbers are accepted.
                    mode = pendingMode.ToString()!;
                    variant = _pendingMatchData.TryGetValue(PendingVariantKey, out var pendingVariant)
                        ? pendingVariant?.ToString()
                        : null;
                    if (_pendingMatchData.TryGetValue("mode_conf", out var pendingModeConf))
                    {
                        if (float.TryParse(pendingModeConf?.ToString(), out var parsed))
                        {
                            // A confidence of 0 or below reads as "not measured" and becomes null,
                            // which is how ReleaseUnrecordedMatch's zero confidences are undone.
                            modeConfidence = parsed > 0f ? parsed : null;
                        }
                    }
                }

                if (_pendingMatchData.TryGetValue("map", out var pendingMap) && pendingMap != null)
                {
                    mapName = pendingMap.ToString()!;
                    if (_pendingMatchData.TryGetValue("map_conf", out var pendingMapConf))
                    {
                        if (float.TryParse(pendingMapConf?.ToString(), out var parsed))
                        {
                            mapConfidence = parsed > 0f ? parsed : null;
                        }
                    }
                }

                lobbyType = PendingLobbyTypeLocked();

                // The private-game code is buffered into the next match like the variant: the detection that
                // reads it fires on entering the lobby-created screen, seconds before StartMatch.
                if (_pendingMatchData.TryGetValue(PrivateGameCodeKey, out var pendingCode) && pendingCode != null)
                {
                    privateGameCode = pendingCode.ToString();
                }

                // Buffered like the variant: the panel read lands seconds before the match starts
                if (_pendingMatchData.TryGetValue(LobbyBotsKey, out var pendingBots) && pendingBots is int pb)
                {
                    lobbyBots = pb;
                }

                if (_pendingMatchData.TryGetValue("starting_sr", out var pendingSr) && pendingSr != null)
                {
                    // Direct unbox: a buffered starting SR stored as anything but a boxed int
                    // throws here, inside the lock.
                    startingSr = (int)pendingSr;
                    if (_pendingMatchData.TryGetValue("starting_sr_conf", out var pendingSrConf))
                    {
                        if (float.TryParse(pendingSrConf?.ToString(), out var parsed))
                        {
                            // Unlike the mode and map confidences, a 0 is kept, since
                            // ReleaseUnrecordedMatch writes 0 when the confidence was unknown.
                            startingSrConf = parsed;
                        }
                    }
                }

                if (_pendingMatchData.TryGetValue("policy_version", out var pendingPolicyVersion) && pendingPolicyVersion != null)
                {
                    policyVersion = pendingPolicyVersion.ToString();
                }

                var count = _pendingMatchData.Count;
                _logger.LogDebug(
                    "Applying {Count} pending data items to new match: Mode={Mode}, Map={Map}, LobbyType={LobbyType}, StartingSR={SR}",
                    count,
                    mode,
                    mapName ?? "null",
                    lobbyType ?? "null",
                    startingSr?.ToString() ?? "null");

                // A starting SR is meaningless outside ranked play; drop it together with its confidence.
                if (startingSr != null && AnalysisLobbyTypes.Normalize(lobbyType) != "ranked_play")
                {
                    _logger.LogInformation(
                        "Dropping pending starting SR {SR}: lobby type is {LobbyType}, not ranked_play",
                        startingSr, lobbyType ?? "unknown");
                    startingSr = null;
                    startingSrConf = null;
                }

                if (startingSr != null)
                {
                    _logger.LogInformation(
                        "Applying pending starting SR to new match: {SR} (confidence: {Conf:F2})",
                        startingSr, startingSrConf ?? 0f);
                }

                // Cleared only after every key is read; clearing earlier would lose the data this
                // match inherits.
                _pendingMatchData.Clear();
            }

            // Default for lobbies nobody looked at: only when no LobbyType was detected at all. A lobby header
            // that was read but names no lobby type withholds the policy default.
            _fallbackWithheldFor = null;
            // Runs after the pending data is applied, so only a match with no buffered lobby type
            // at all reaches the policy fallback.
            if (AnalysisLobbyTypes.Normalize(lobbyType) == null)
            {
                var unrecognizedHeader = UnrecognizedLobbyHeaderLocked();
                if (unrecognizedHeader is not null)
                {
                    // Records that this match had no lobby type on purpose, as opposed to one
                    // nobody looked at.
                    _fallbackWithheldFor = matchId;
                    _logger.LogInformation(
                        "No lobby type detected before match start and the lobby header read '{Header}', which names none; the lobby type stays unknown (no policy fallback) for {Game}",
                        unrecognizedHeader, game);
                }
                else if (ResolveFallbackLobbyType(game) is { } fallbackLobbyType)
                {
                    _logger.LogInformation(
                        "No lobby type detected before match start; applying policy fallback {LobbyType} for {Game}",
                        fallbackLobbyType, game);
                    lobbyType = fallbackLobbyType;
                }
            }

            // The header reading is consumed by this start whatever branch ran above, so it cannot
            // hold back the fallback for a later match.
            _unrecognizedLobbyHeaderAt = null;
            _unrecognizedLobbyHeader = null;

            // An ending-SR capture the previous match armed may still be listening; left running it would bind
            // the next match's first frame as the previous match's ending reading. Stop it with the rest of the state.
            _pendingEndingSRCapture = null;
            // Cleared together with the capture; a leftover streak would let the next capture
            // confirm after fewer readings.
            _endingSrStreak = 0;
            var hadSealedSnapshot = _sealedSnapshot != null;
            _sealedSnapshot = null; // Clear any cached finalization from previous match
            // Score latches from the previous match would otherwise be weighed against this
            // match's first readings.
            ResetScoreLatch();

            _logger.LogInformation(
                "StartMatch: Cleared previous match state. PreviousSealedSnapshot={HadSnapshot}, PreviousPendingData={PendingCount}",
                hadSealedSnapshot,
                _pendingMatchData.Count);

            // Private-game code and lobby bots are kept only for private matches; in any other
            // lobby type they are dropped even if they were read.
            _currentMatch = new MatchState
            {
                MatchId = matchId,
                SessionId = sessionId,
                Game = game,
                State = MatchLifecycleState.Started,
                GameMode = mode,
                ModeId = ResolveModeId(game, mode),
                ModeVariant = variant,
                MapName = mapName,
                MapConfidence = mapConfidence,
                ModeConfidence = modeConfidence,
                LobbyType = lobbyType,
                PrivateGameCode = AnalysisLobbyTypes.Normalize(lobbyType) == "private_match" ? privateGameCode : null,
                LobbyBots = AnalysisLobbyTypes.Normalize(lobbyType) == "private_match" ? lobbyBots : null,
                StartingSkillRating = startingSr,
                EndingSkillRating = null,
                StartingSRConfidence = startingSrConf,
                EndingSRConfidence = null,
                PolicyVersion = policyVersion,
                FirstDetectionTime = now,
                LastDetectionTime = now,
                StartedTime = now,
                // Carry the in-match start into the active interval; null off-phase.
                ActiveSince = _phase == GamePhase.InMatch ? _inMatchSince : null,
                // Null when the match starts without any pending mode or map data.
                LastSemanticUpdate = (mode == "unknown" && mapName == null) ? null : now,
                DetectionCount = 0,
                LastConfidence = new DetectionConfidence(1.0f)
            };
            // The override may change the game mode, so the mode used for logging is read back
            // from the match below, not from the local variable.
            _currentMatch = WithMapModeOverride(_currentMatch);

            // The score timeline binds lazily on the first score_sampled (EnsureScoreTimelineBuilder).

            mode = _currentMatch.GameMode; // Use logged mode
            // Interlocked even inside the lock, since the counter is a field that is also passed
            // by ref.
            Interlocked.Increment(ref _totalMatchesStarted);

            _logger.LogInformation(
                "Match {MatchId} started for session {SessionId}, game: {Game}, mode: {Mode}, map: {Map}",
                matchId,
                sessionId,
                game,
                mode,
                mapName ?? "unknown");
        }
    }

    public MatchStateMetrics GetMetrics()
    {
        lock (_stateLock)
        {
            return new MatchStateMetrics(
                _totalMatchesStarted,
                _totalMatchesEnded,
                _totalMatchesAbandoned,
                _falsePositives,
                _currentMatch?.State);
        }
    }

    // ---- Score telemetry ----

    private void ResetScoreLatch()
    {
        _teamScoreCandidate = null;
        _teamScoreCandidateStreak = 0;
        _oppScoreCandidate = null;
        _oppScoreCandidateStreak = 0;
        _teamScoreReads.Clear();
        _oppScoreReads.Clear();
        _teamScoreRejectionLogged = false;
        _oppScoreRejectionLogged = false;
    }

    /// <summary>
    /// True for telemetry events (category "telemetry"), such as a score reading.
    /// </summary>
    private static bool IsTelemetryEvent(SemanticEventDetected e) =>
        string.Equals(e.Category, "telemetry", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies a telemetry event: maintains the score timeline (<see cref="ScoreTimelineBuilder"/>) and the
    /// one-off moment marks. Events land only while a match is open (Started, unsealed).
    /// </summary>
    private void ApplyTelemetryEvent(SemanticEventDetected e)
    {
        // A sealed snapshot means finalization already captured the match, so later samples would
        // change a timeline that is no longer read.
        if (_currentMatch is null || _currentMatch.State != MatchLifecycleState.Started || _sealedSnapshot is not null)
        {
            _logger.LogDebug(
                "Telemetry event {Type} ignored: HasMatch={HasMatch}, State={State}, Sealed={Sealed}",
                e.SemanticType, _currentMatch is not null, _currentMatch?.State.ToString() ?? "null", _sealedSnapshot is not null);
            return;
        }

        // Bound before the switch so both score samples and marks land on the timeline of the
        // current match id.
        var builder = EnsureScoreTimelineBuilder();

        switch (e.SemanticType)
        {
            case "score_sampled":
            {
                // A sample missing any required field is dropped from the timeline and never
                // substituted with a default.
                if (!e.Data.TryGetValue("live_team_score", out var teamRaw)
                    || !e.Data.TryGetValue("live_opposing_score", out var oppRaw)
                    || !int.TryParse(teamRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var team)
                    || !int.TryParse(oppRaw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var opp))
                {
                    _logger.LogDebug(
                        "score_sampled without parseable live_team_score/live_opposing_score: {Keys}",
                        string.Join(",", e.Data.Keys));
                    return;
                }

                // Clocks are optional: a missing or unreadable value is handed to the parser as is
                // and may come back null without rejecting the sample.
                e.Data.TryGetValue("live_clock", out var clockRaw);
                var clock = ScoreTimelineBuilder.ParseClockSeconds(clockRaw);
                e.Data.TryGetValue("live_objective_clock", out var objectiveRaw);
                var objective = ScoreTimelineBuilder.ParseClockSeconds(objectiveRaw);
                if (builder.TryAppend(e.Timestamp, team, opp, clock, objective))
                {
                    _logger.LogDebug(
                        "Score sample accepted: {Team}-{Opp} clock={Clock} objective={Objective} (#{Count}{Joined})",
                        team, opp, clock?.ToString() ?? "-", objective?.ToString() ?? "-", builder.Count,
                        builder.Count == 1 && builder.JoinedInProgress ? ", joined in progress" : string.Empty);
                }
                else
                {
                    _logger.LogDebug(
                        "Score sample held/rejected: {Team}-{Opp} (kind={Kind}, cap={Cap}, closed={Closed})",
                        team, opp, builder.ScoreKind, builder.MaxScore?.ToString() ?? "none", builder.IsClosed);
                }

                break;
            }
            case "bomb_planted":
            {
                e.Data.TryGetValue("bomb_role", out var mark);
                if (builder.TryAddMark(
                        e.Timestamp,
                        "bomb_planted",
                        string.IsNullOrWhiteSpace(mark) ? null : mark.ToLowerInvariant()))
                {
                    _logger.LogInformation(
                        "Bomb planted mark recorded (role={Role})",
                        mark ?? "unknown");
                }

                break;
            }
            default:
                _logger.LogDebug("Unhandled telemetry event {Type}", e.SemanticType);
                break;
        }
    }

    /// <summary>
    /// Binds the score builder to the current match. It is rebuilt for a new match id, or when the mode key
    /// changed while the builder is still empty.
    /// </summary>
    private ScoreTimelineBuilder EnsureScoreTimelineBuilder()
    {
        var match = _currentMatch!;
        // ModeId wins over the display mode, so the timeline key follows the catalog id when one
        // was resolved.
        var mode = match.ModeId ?? match.GameMode;

        // A rebind on a mode change is allowed only while the timeline is empty, so accepted
        // samples are never thrown away when the mode becomes known later.
        if (_scoreTimeline is null
            || _scoreTimeline.MatchId != match.MatchId
            || (_scoreTimeline.Count == 0 && !string.Equals(_scoreTimeline.ModeKey, mode, StringComparison.Ordinal)))
        {
            // Without a mode key there is no limit or score kind to look up, so both stay null.
            var cap = !string.IsNullOrWhiteSpace(mode)
                ? ScoreCap(match.MapName, mode, match.Game)
                : null;
            _scoreTimeline = new ScoreTimelineBuilder(
                match.MatchId,
                mode,
                !string.IsNullOrWhiteSpace(mode) ? _catalogProvider.GetModeScoreKind(mode, match.Game) : null,
                cap);
            _logger.LogDebug(
                "Score timeline bound to match {MatchId}: mode={Mode}, kind={Kind}, cap={Cap}",
                match.MatchId, mode ?? "unknown", _scoreTimeline.ScoreKind, cap?.ToString() ?? "none");
        }

        return _scoreTimeline;
    }

    /// <summary>
    /// Delegates to the engine-owned score-limit resolver
    /// (<see cref="Features.Catalogs.Domain.Ports.CatalogScoreLimits"/>).
    /// </summary>
    private int? ScoreCap(string? mapName, string? mode, string? game)
        => VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports.CatalogScoreLimits
            .GetScoreLimit(_catalogProvider, mapName, mode, game);

    /// <summary>
    /// Snapshot of the current match's score timeline, or null when no timeline is bound
    /// to the active match.
    /// </summary>
    private ScoreTimeline? CurrentScoreTimeline()
    {
        // A builder left from an earlier match is not reported as this match's timeline.
        if (_currentMatch is null || _scoreTimeline?.MatchId != _currentMatch.MatchId)
        {
            return null;
        }

        return _scoreTimeline.Build();
    }

    /// <summary>
    /// The consistency latch. Every reading counts into <paramref name="reads"/>, whatever
    /// else happens to it afterwards.
    /// </summary>
    /// <param name="candidate">
    /// The challenger, if any, and the count of consecutive reads it has won. It replaces the held value after
    /// two consecutive reads, provided it has been read more often than the held value.
    /// </param>
    private bool ShouldAcceptScore(
        string field,
        int parsed,
        int? held,
        ref int? candidate,
        ref int streak,
        Dictionary<int, int> reads)
    {
        // Counted before any decision, so rejected readings still build up the weight a challenger
        // needs later.
        reads[parsed] = reads.GetValueOrDefault(parsed) + 1;

        if (held is null)
        {
            // The first actionable reading of a reset holds the slot; it has had no competition to win.
            candidate = null;
            streak = 0;
            // The first reading after a reset is taken at once, since there is no held value to
            // compare it against.
            return true;
        }

        if (parsed == held.Value)
        {
            candidate = null;
            streak = 0;
            // Reading the held value again breaks any challenger's run: A, B, A, B never displaces
            // A.
            return false;
        }

        if (candidate == parsed)
        {
            // A second consecutive read of the challenger, backed by more total reads than the held
            // value, is what displaces it.
            streak++;
            // Example: held 3 read twice, then 4, 4: streak reaches 2 but 4 has 2 reads against
            // 3's 2, so it waits; a third 4 gives 3 reads to 2 and 4 replaces 3.
            if (streak >= 2 && reads[parsed] > reads.GetValueOrDefault(held.Value))
            {
                _logger.LogInformation(
                    "Score {Field} displacement confirmed: {Parsed} read on {Streak} consecutive events ({Reads} reads vs {HeldReads}), replacing held {Held}",
                    field, parsed, streak, reads[parsed], reads.GetValueOrDefault(held.Value), held.Value);
                candidate = null;
                streak = 0;
                return true;
            }
        }
        else
        {
            // A different challenger starts its own run at 1, discarding the previous challenger's
            // streak but not its counted reads.
            candidate = parsed;
            streak = 1;
        }

        _logger.LogInformation(
            "Score {Field} reading {Parsed} differs from held {Held}; awaiting consecutive confirmation ({Streak}/2)",
            field, parsed, held.Value, streak);

        return false;
    }
}
