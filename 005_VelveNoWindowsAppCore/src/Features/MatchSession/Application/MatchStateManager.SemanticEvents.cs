/*
 * Merges one detected semantic event into the tracked match state under _stateLock, then publishes
 * a MatchInfoUpdated on the event bus after the lock is released, because a lock body cannot
 * await. End markers are handled first: they stamp the end time and close the score timeline.
 * Telemetry events then branch off. An event that carries no score key and arrives while no
 * started, unsealed, still-recording match accepts events is parked in _pendingMatchData for the
 * next match, and its SR read may also confirm the ending SR of the previous match. Every other
 * event is merged field by field into _currentMatch, with confidence, cap and confirmation rules
 * for each field. The published event is built inside the lock from the state as it stands after
 * the merge.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.Core.Domain.Constants;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Tracks the lifecycle of competitive matches and applies semantic events to the current match.
/// </summary>
public sealed partial class MatchStateManager : IStartupParticipant, IAsyncDisposable, IMatchStateManager, IMatchStateProvider
{
    /// <summary>
    /// Every change to _currentMatch, _pendingMatchData and the SR and score streak fields happens
    /// inside _stateLock. Only the publish awaits, and it uses a MatchInfoUpdated captured inside
    /// the lock, so it cannot see a later half-applied change.
    /// </summary>
    private async Task ApplySemanticEventAsync(SemanticEventDetected e, CancellationToken ct)
    {
        // Both values are set inside the lock and read after it is released, which is what carries
        // the decision to publish out of the lock.
        bool shouldPublish = false;
        MatchInfoUpdated? newMatchInfoEvent = null;
        lock (_stateLock)
        {
            // Only the first match_ended sets EndedTime, so a repeated end marker keeps the
            // original end time. The time stored is the event's own Timestamp, not the clock.
            if (e.SemanticType == "match_ended" && _currentMatch is { EndedTime: null })
            {
                // Record when the match ended.
                _currentMatch = _currentMatch with { EndedTime = e.Timestamp };
            }

            // Both end markers close the score timeline, but only when the timeline belongs to the
            // current match. A timeline left over from another match stays open.
            if (e.SemanticType is "match_ended" or "match_ended_by_scores"
                && _currentMatch != null
                && _scoreTimeline?.MatchId == _currentMatch.MatchId)
            {
                _scoreTimeline.Close(e.Timestamp);
            }

            // Telemetry events still get the end handling above, but they skip all the field
            // merging and the publish below.
            if (IsTelemetryEvent(e))
            {
                ApplyTelemetryEvent(e);
                return;
            }

            // Score keys and the ended-by-host key send an event past the pending branch even when
            // the match is not accepting events. Such an event is then merged into _currentMatch
            // whenever one exists.
            bool carriesScore = e.Data.ContainsKey("team_score") || e.Data.ContainsKey("player_score") || e.Data.ContainsKey("our_score") ||
                                e.Data.ContainsKey("opposing_team_score") || e.Data.ContainsKey("opposing_score") ||
                                e.Data.ContainsKey("enemy_score") || e.Data.ContainsKey("their_score") || e.Data.ContainsKey(EndedByHostKey);
            // A match accepts events only while all of these hold: it is Started, no sealed
            // snapshot exists, it is not the discarded match, and its recording has not stopped.
            bool matchAcceptsEvents = _currentMatch != null &&
                                      _currentMatch.State == MatchLifecycleState.Started &&
                                      _sealedSnapshot == null &&
                                      !(_discardedMatchId.HasValue && _discardedMatchId.GetValueOrDefault() == _currentMatch.MatchId) &&
                                      !_currentMatch.RecordingStopped;

            if (!carriesScore && !matchAcceptsEvents)
            {
                // No match is accepting events: park what this one carries as pending data for the next match.
                LogLevel logLevel = _currentMatch == null ? LogLevel.Debug : LogLevel.Information;
                // The log is at Debug level when there is no match at all, and at Information
                // level when a match exists but refuses the event.
                _logger.Log(logLevel, "Semantic event {Type} filtered to pending: HasMatch={HasMatch}, MatchState={MatchState}, SealedSnapshot={HasSealedSnapshot}, MatchId={MatchId}", e.SemanticType, _currentMatch != null, _currentMatch?.State.ToString() ?? "null", _sealedSnapshot != null, _currentMatch?.MatchId.ToString() ?? "none");

                // Each field below overwrites its pending value, so the latest read between
                // matches wins. A field the event lacks leaves its pending value untouched.
                string pendingGameCode = ReadPrivateGameCode(e.Data);
                if (pendingGameCode != null)
                {
                    _pendingMatchData[PrivateGameCodeKey] = pendingGameCode;
                }

                int? pendingLobbyBots = ReadLobbyBots(e.Data);
                if (pendingLobbyBots.HasValue)
                {
                    int lobbyBotsValue = pendingLobbyBots.GetValueOrDefault();
                    _pendingMatchData[LobbyBotsKey] = lobbyBotsValue;
                }

                // The pending confidence is stored as the raw map_conf value. When that is
                // missing, the event score is used only if it is positive; otherwise the earlier
                // pending map_conf is kept.
                if (e.Data.TryGetValue("map", out var pendingMap) && !string.IsNullOrWhiteSpace(pendingMap?.ToString()))
                {
                    _pendingMatchData["map"] = pendingMap.ToString().ToLowerInvariant();
                    if (e.Data.TryGetValue("map_conf", out var pendingMapConf))
                    {
                        _pendingMatchData["map_conf"] = pendingMapConf;
                    }
                    else if (e.Score > 0f)
                    {
                        _pendingMatchData["map_conf"] = e.Score;
                    }
                }

                if (e.Data.TryGetValue("mode", out var pendingMode) && !string.IsNullOrWhiteSpace(pendingMode?.ToString()))
                {
                    string normalizedMode = pendingMode.ToString().ToLowerInvariant();
                    // A variant read earlier for the same mode is kept when this read carries none.
                    bool sameMode = _pendingMatchData.TryGetValue("mode", out var storedMode) &&
                                    string.Equals(storedMode?.ToString(), normalizedMode, StringComparison.Ordinal);
                    // Example: pending mode "x" with variant "v". A new "x" read without a variant
                    // keeps "v". A "y" read without a variant removes the pending variant, because
                    // a variant only applies to the mode it was read with.
                    string pendingVariant = ReadModeVariant(e.Data) ?? (sameMode && _pendingMatchData.TryGetValue(PendingVariantKey, out var storedVariant) ? storedVariant?.ToString() : null);
                    if (pendingVariant != null)
                    {
                        _pendingMatchData[PendingVariantKey] = pendingVariant;
                    }
                    else
                    {
                        _pendingMatchData.Remove(PendingVariantKey);
                    }

                    _pendingMatchData["mode"] = normalizedMode;
                    if (e.Data.TryGetValue("mode_conf", out var pendingModeConf))
                    {
                        _pendingMatchData["mode_conf"] = pendingModeConf;
                    }
                    else if (e.Score > 0f)
                    {
                        _pendingMatchData["mode_conf"] = e.Score;
                    }
                }

                if (e.Data.TryGetValue("lobby_type", out var pendingLobbyType) && !string.IsNullOrWhiteSpace(pendingLobbyType?.ToString()))
                {
                    // A lobby type that does not normalize clears the pending lobby type rather
                    // than leaving an older one in place.
                    string normalizedLobbyType = AnalysisLobbyTypes.Normalize(pendingLobbyType.ToString());
                    if (normalizedLobbyType != null)
                    {
                        SetPendingLobbyTypeLocked(normalizedLobbyType);
                    }
                    else
                    {
                        _pendingMatchData.Remove("lobby_type");
                    }
                }

                // The unrecognized lobby header is kept outside _pendingMatchData, together with
                // the clock time it was seen.
                if (e.Data.TryGetValue(LobbyHeaderUnrecognizedKey, out var unrecognizedHeader) && !string.IsNullOrWhiteSpace(unrecognizedHeader))
                {
                    _unrecognizedLobbyHeaderAt = _clock.UtcNow;
                    _unrecognizedLobbyHeader = unrecognizedHeader.Trim();
                }

                // An SR read between matches may be the previous match's ending SR: it is confirmed
                // by consecutive identical readings inside the capture window.
                PendingEndingSRCapture confirmedCapture = null;
                // A lobby SR read between matches does two jobs: it becomes the next match's
                // pending starting SR, and it counts toward confirming the previous match's ending
                // SR.
                if (e.Data.TryGetValue("sr", out var pendingSrRead) && int.TryParse(pendingSrRead?.ToString(), out var lobbySr))
                {
                    _pendingMatchData["starting_sr"] = lobbySr;
                    _pendingMatchData["starting_sr_conf"] = e.Score;
                    _logger.LogDebug("Stored pending SR: {SR} (confidence: {Conf:F2})", lobbySr, e.Score);
                    if (_pendingEndingSRCapture != null)
                    {
                        // A window of zero or less falls back to five minutes. The required read
                        // count is raised to at least one.
                        TimeSpan captureWindow = ((_options.EndingSrCaptureWindow > TimeSpan.Zero) ? _options.EndingSrCaptureWindow : TimeSpan.FromMinutes(5.0));
                        int requiredReads = Math.Max(1, _options.EndingSrConfirmationReads);
                        TimeSpan elapsed = _clock.UtcNow - _pendingEndingSRCapture.FinalizedAt;
                        // The window is measured from the previous match's FinalizedAt. Once the
                        // window has passed, the capture is dropped and no later read can confirm
                        // it.
                        if (elapsed > captureWindow)
                        {
                            _logger.LogDebug("Pending ending SR capture for {MatchGuid} expired (elapsed: {Elapsed} > {Window})", _pendingEndingSRCapture.MatchGuid, elapsed, captureWindow);
                            _pendingEndingSRCapture = null;
                            _endingSrStreak = 0;
                        }
                        else
                        {
                            // The streak > 0 check stops a candidate left over from an expired or
                            // confirmed capture from counting. Example with two required reads:
                            // 2500, then 2510, then 2510 gives streaks 1, 1 and 2, and the third
                            // read confirms 2510.
                            if (_endingSrStreak > 0 && _endingSrCandidate == lobbySr)
                            {
                                _endingSrStreak++;
                            }
                            else
                            {
                                _endingSrCandidate = lobbySr;
                                _endingSrStreak = 1;
                            }

                            if (_endingSrStreak >= requiredReads)
                            {
                                // The capture is cleared on confirmation, so one capture is
                                // applied at most once.
                                confirmedCapture = _pendingEndingSRCapture;
                                _pendingEndingSRCapture = null;
                                _endingSrStreak = 0;
                                _logger.LogDebug("Confirmed lobby SR {SR} as ending SR for previous match {MatchGuid} (elapsed: {Elapsed})", lobbySr, confirmedCapture.MatchGuid, elapsed);
                            }
                            else
                            {
                                _logger.LogDebug("Ending SR candidate {SR} for {MatchGuid}: {Streak}/{Required} confirming reads", lobbySr, _pendingEndingSRCapture.MatchGuid, _endingSrStreak, requiredReads);
                            }
                        }
                    }
                }

                if (e.Data.TryGetValue("external_match_id", out var pendingExternalId) && !string.IsNullOrWhiteSpace(pendingExternalId?.ToString()))
                {
                    _pendingMatchData["external_match_id"] = pendingExternalId.ToString();
                }

                // The policy version is stored for the next match whenever the event has one, even
                // if no other field is parked.
                if (e.PolicyVersion != null)
                {
                    _pendingMatchData["policy_version"] = e.PolicyVersion;
                }

                // The SR is applied to the previous match only after all the pending fields have
                // been stored. Its task is not awaited here, because the method is still inside
                // the lock.
                if (confirmedCapture != null && e.Data.TryGetValue("sr", out var confirmedSrRead) && int.TryParse(confirmedSrRead?.ToString(), out var confirmedSr))
                {
                    ApplyEndingSrToPreviousMatchAsync(confirmedCapture.MatchGuid, confirmedSr, e.Score, ct);
                }

                return;
            }

            // This point is reached only by a score-carrying event while no match exists. Such an
            // event is dropped, not parked.
            if (_currentMatch == null)
            {
                _logger.LogWarning("Cannot apply semantic event - no active match");
                return;
            }

            // The apply-time clock value, not the event Timestamp, becomes LastSemanticUpdate and
            // the time on the published event.
            DateTimeOffset timestamp = _clock.UtcNow;
            bool changed = false;
            // These values are taken before any change, so the comparisons and the old values in
            // the log lines refer to the state before this event.
            string? mapName = _currentMatch.MapName;
            float? mapConfidence = _currentMatch.MapConfidence;
            string? gameMode = _currentMatch.GameMode;
            float? modeConfidence = _currentMatch.ModeConfidence;
            if (e.PolicyVersion != null && _currentMatch.PolicyVersion != e.PolicyVersion)
            {
                _currentMatch.PolicyVersion = e.PolicyVersion;
                changed = true;
            }

            if (e.Data.TryGetValue("map", out var mapRead) && !string.IsNullOrWhiteSpace(mapRead?.ToString()))
            {
                string newMap = mapRead.ToString().ToLowerInvariant();
                // A map_conf value that is missing or does not parse falls back to the event
                // score. Reads below MinConfidenceThreshold are ignored entirely.
                float mapReadConfidence = ((e.Data.TryGetValue("map_conf", out var mapConfRead) && float.TryParse(mapConfRead?.ToString(), out var parsedMapConf)) ? parsedMapConf : e.Score);
                if (mapReadConfidence >= _options.MinConfidenceThreshold)
                {
                    bool sameMap = string.Equals(mapName, newMap, StringComparison.Ordinal);
                    bool moreConfidentMap = mapReadConfidence > mapConfidence.GetValueOrDefault();
                    // In effect, a map is taken when none is set or when the read is strictly more
                    // confident; an unset confidence counts as 0. Example: stored "a" at 0.7. Read
                    // "b" at 0.8 replaces it, "b" at 0.7 does not, and "a" at 0.9 only raises the
                    // confidence.
                    if (!sameMap && mapName == null || (!sameMap && moreConfidentMap) || (sameMap && moreConfidentMap))
                    {
                        _currentMatch = _currentMatch with { MapName = newMap, MapConfidence = mapReadConfidence };
                        changed = true;
                        if (mapName == null)
                        {
                            _logger.LogInformation("Match map set: {Map} (confidence: {Conf:F2})", newMap, mapReadConfidence);
                        }
                        else if (!sameMap)
                        {
                            _logger.LogInformation("Match map changed: {OldMap} -> {NewMap} (confidence: {Conf:F2})", mapName, newMap, mapReadConfidence);
                        }
                        else
                        {
                            _logger.LogDebug("Match map confidence improved: {Map} ({OldConf:F2} -> {NewConf:F2})", newMap, mapConfidence.GetValueOrDefault(), mapReadConfidence);
                        }
                    }
                }
            }

            if (e.Data.TryGetValue("mode", out var modeRead) && !string.IsNullOrWhiteSpace(modeRead?.ToString()))
            {
                // The mode is resolved against the current map, which this same event may just
                // have set above.
                string newMode = StoredModeOnMap(_currentMatch.Game, _currentMatch.MapName, modeRead.ToString().ToLowerInvariant());
                float modeReadConfidence = ((e.Data.TryGetValue("mode_conf", out var modeConfRead) && float.TryParse(modeConfRead?.ToString(), out var parsedModeConf)) ? parsedModeConf : e.Score);
                if (modeReadConfidence >= _options.MinConfidenceThreshold)
                {
                    bool isSameMode = string.Equals(gameMode, newMode, StringComparison.Ordinal);
                    bool moreConfidentMode = modeReadConfidence > modeConfidence.GetValueOrDefault();
                    string readVariant = ReadModeVariant(e.Data);
                    bool isLoadScreenRead = IsLoadScreenModeRead(e.Data);
                    // A load-screen read can replace a different mode on equal confidence, not
                    // only on higher confidence, but only until the match's mode has been pinned
                    // from a load screen. After that, only strictly more confident reads win.
                    bool loadScreenOverride = !isSameMode && isLoadScreenRead && !_currentMatch.ModeOnLoadScreen && modeReadConfidence >= modeConfidence.GetValueOrDefault();
                    if (((!modeConfidence.HasValue) || (!isSameMode && moreConfidentMode) || (isSameMode && moreConfidentMode)) || loadScreenOverride)
                    {
                        _currentMatch = _currentMatch with
                        {
                            GameMode = newMode,
                            ModeId = ResolveModeId(_currentMatch.Game, newMode),
                            ModeConfidence = modeReadConfidence,
                            // Same mode, denser read: a read without a variant must not erase
                            // the variant an earlier read already pinned.
                            ModeVariant = (!isSameMode) ? readVariant : (readVariant ?? _currentMatch.ModeVariant)
                        };
                        changed = true;
                        if (!modeConfidence.HasValue)
                        {
                            _logger.LogInformation("Match mode set: {Mode} (confidence: {Conf:F2})", newMode, modeReadConfidence);
                        }
                        else if (!isSameMode)
                        {
                            _logger.LogInformation("Match mode changed: {OldMode} -> {NewMode} (confidence: {Conf:F2})", gameMode, newMode, modeReadConfidence);
                        }
                        else
                        {
                            _logger.LogDebug("Match mode confidence improved: {Mode} ({OldConf:F2} -> {NewConf:F2})", newMode, modeConfidence.GetValueOrDefault(), modeReadConfidence);
                        }
                    }
                    else if (isSameMode && readVariant != null && !string.Equals(_currentMatch.ModeVariant, readVariant, StringComparison.Ordinal))
                    {
                        _currentMatch = _currentMatch with { ModeVariant = readVariant };
                        changed = true;
                    }

                    if (isLoadScreenRead && string.Equals(_currentMatch.GameMode, newMode, StringComparison.Ordinal))
                    {
                        // This is set whenever a load-screen read agrees with the stored mode,
                        // whether or not the mode changed. On its own it does not mark the event
                        // as changed.
                        _currentMatch = _currentMatch with { ModeOnLoadScreen = true };
                    }

                    if (readVariant != null && string.Equals(_currentMatch.ModeVariant, readVariant, StringComparison.Ordinal) && string.Equals(_currentMatch.GameMode, newMode, StringComparison.Ordinal))
                    {
                        _logger.LogInformation("Match {MatchId}: {Variant} {Mode} read - the match is stored with mode variant {Variant}", _currentMatch.MatchId, readVariant, newMode, readVariant);
                    }
                }
            }

            // WithMapModeOverride returns the same instance when nothing is overridden, so a
            // different reference means the map-mode pair was changed.
            MatchState matchState = WithMapModeOverride(_currentMatch);
            if (!ReferenceEquals(matchState, _currentMatch))
            {
                _currentMatch = matchState;
                changed = true;
            }

            // Once a match has ended, a starting SR read belongs to the next match:
            // hold it as that match's pending starting SR instead of applying it here.
            if (e.Data.TryGetValue("sr", out var srRead) && int.TryParse(srRead?.ToString(), out var newSr) && e.SemanticType != "sr_captured")
            {
                // Once the match has an end time, the SR read and its lobby type are parked as
                // pending for the next match. The current match's starting SR stays as it was.
                if (_currentMatch.EndedTime.HasValue)
                {
                    _pendingMatchData["starting_sr"] = newSr;
                    _pendingMatchData["starting_sr_conf"] = e.Score;
                    if (e.Data.TryGetValue("lobby_type", out var endedLobbyType))
                    {
                        string normalizedEndedLobbyType = AnalysisLobbyTypes.Normalize(endedLobbyType?.ToString());
                        if (normalizedEndedLobbyType != null)
                        {
                            SetPendingLobbyTypeLocked(normalizedEndedLobbyType);
                        }
                    }

                    _logger.LogDebug("SR {SR} read after match {MatchId} ended - held as the next match's starting SR, not applied to this one", newSr, _currentMatch.MatchId);
                }
                else if (e.SemanticType != "sr_captured" && AnalysisLobbyTypes.Normalize(_currentMatch.LobbyType) == "ranked_play" && e.Data.TryGetValue("sr", out var rankedSrRead) && int.TryParse(rankedSrRead?.ToString(), out var startingSr))
                {
                    float score = e.Score;
                    // The starting SR is replaced only when none is set or the new score is
                    // strictly higher. A tie keeps the first read.
                    if (!_currentMatch.StartingSkillRating.HasValue || score > _currentMatch.StartingSRConfidence.GetValueOrDefault())
                    {
                        float? startingSRConfidence = _currentMatch.StartingSRConfidence;
                        _currentMatch = _currentMatch with
                        {
                            StartingSkillRating = startingSr,
                            StartingSRConfidence = score
                        };
                        changed = true;
                        if (!startingSRConfidence.HasValue)
                        {
                            _logger.LogInformation("Starting SR set: {SR} (confidence: {Conf:F2})", startingSr, score);
                        }
                        else
                        {
                            _logger.LogDebug("Starting SR confidence improved: {SR} ({OldConf:F2} -> {NewConf:F2})", startingSr, startingSRConfidence.GetValueOrDefault(), score);
                        }
                    }
                    else
                    {
                        _logger.LogDebug("Starting SR update rejected: new={NewSR} (conf: {NewConf:F2}) vs current={CurrentSR} (conf: {CurrentConf:F2})", startingSr, score, _currentMatch.StartingSkillRating, _currentMatch.StartingSRConfidence.GetValueOrDefault());
                    }
                }
            }

            // Only sr_captured events set the ending SR, with the same rule: it is taken when none
            // is set or the confidence is strictly higher.
            if (e.SemanticType == "sr_captured" && e.Data.TryGetValue("sr", out var capturedSrRead) && int.TryParse(capturedSrRead?.ToString(), out var endingSr))
            {
                float capturedScore = e.Score;
                if (!_currentMatch.EndingSkillRating.HasValue || capturedScore > _currentMatch.EndingSRConfidence.GetValueOrDefault())
                {
                    float? endingSrConfidence = _currentMatch.EndingSRConfidence;
                    _currentMatch = _currentMatch with
                    {
                        EndingSkillRating = endingSr,
                        EndingSRConfidence = capturedScore
                    };
                    changed = true;
                    if (!endingSrConfidence.HasValue)
                    {
                        _logger.LogInformation("Ending SR set: {SR} (confidence: {Conf:F2})", endingSr, capturedScore);
                    }
                    else
                    {
                        _logger.LogDebug("Ending SR confidence improved: {SR} ({OldConf:F2} -> {NewConf:F2})", endingSr, endingSrConfidence.GetValueOrDefault(), capturedScore);
                    }
                }
            }

            if (e.Data.TryGetValue("result", out var resultRead) && !string.IsNullOrWhiteSpace(resultRead?.ToString()))
            {
                // A result that does not normalize comes back as null and is ignored. A result
                // equal to the stored one causes no change.
                string matchResult = NormalizeMatchResult(resultRead.ToString());
                if (matchResult != null && matchResult != _currentMatch.MatchResult)
                {
                    _currentMatch = _currentMatch with { MatchResult = matchResult };
                    changed = true;
                    _logger.LogInformation("Match result set: {Result}", matchResult);
                }
            }

            // The cap depends on the map and mode already merged from this event. A null cap
            // disables the plausibility check.
            int? cap = ScoreCap(_currentMatch.MapName, _currentMatch.GameMode, _currentMatch.Game);
            // The keys are tried in order. The first key present supplies the value, even if that
            // value does not parse and a later key's value would.
            if (e.Data.TryGetValue("team_score", out var teamScoreRead) || e.Data.TryGetValue("player_score", out teamScoreRead) || e.Data.TryGetValue("our_score", out teamScoreRead))
            {
                if (int.TryParse(teamScoreRead?.ToString(), out var rawScore))
                {
                    // Example: cap 3 and a read of 7 is rejected, and the stored score stays. The
                    // first rejection is logged at Information level and later ones at Debug
                    // level, until the flag is reset.
                    if (cap.HasValue && rawScore > cap.Value)
                    {
                        // Scores above the mode's cap are misreads: drop them and keep the current match score.
                        _logger.Log(_teamScoreRejectionLogged ? LogLevel.Debug : LogLevel.Information, "Rejected implausible team score {RawScore} for mode {GameMode} (cap: {Cap})", rawScore, _currentMatch.GameMode, cap.Value);
                        _teamScoreRejectionLogged = true;
                    }
                    else if (ShouldAcceptScore("team_score", rawScore, _currentMatch.TeamScore, ref _teamScoreCandidate, ref _teamScoreCandidateStreak, _teamScoreReads))
                    {
                        _currentMatch = _currentMatch with { TeamScore = rawScore };
                        changed = true;
                        _logger.LogInformation("Team score set: {Score}", rawScore);
                    }
                }
            }

            // The opposing score follows the same key order, cap check and acceptance step as the
            // team score, with its own candidate, streak and log flag.
            if (e.Data.TryGetValue("opposing_team_score", out var opposingScoreRead) || e.Data.TryGetValue("opposing_score", out opposingScoreRead) || e.Data.TryGetValue("enemy_score", out opposingScoreRead) || e.Data.TryGetValue("their_score", out opposingScoreRead))
            {
                if (int.TryParse(opposingScoreRead?.ToString(), out var rawScore2))
                {
                    if (cap.HasValue && rawScore2 > cap.Value)
                    {
                        _logger.Log(_oppScoreRejectionLogged ? LogLevel.Debug : LogLevel.Information, "Rejected implausible opposing team score {RawScore} for mode {GameMode} (cap: {Cap})", rawScore2, _currentMatch.GameMode, cap.Value);
                        _oppScoreRejectionLogged = true;
                    }
                    else if (ShouldAcceptScore("opposing_team_score", rawScore2, _currentMatch.OpposingTeamScore, ref _oppScoreCandidate, ref _oppScoreCandidateStreak, _oppScoreReads))
                    {
                        _currentMatch = _currentMatch with { OpposingTeamScore = rawScore2 };
                        changed = true;
                        _logger.LogInformation("Opposing team score set: {Score}", rawScore2);
                    }
                }
            }

            if (e.Data.TryGetValue("lobby_type", out var lobbyTypeRead) && !string.IsNullOrWhiteSpace(lobbyTypeRead?.ToString()))
            {
                string lobbyType = AnalysisLobbyTypes.Normalize(lobbyTypeRead.ToString());
                if (lobbyType != null && lobbyType != _currentMatch.LobbyType)
                {
                    _currentMatch = _currentMatch with { LobbyType = lobbyType };
                    changed = true;
                    _logger.LogInformation("Lobby type set: {LobbyType}", lobbyType);
                }
            }

            string privateGameCode = ReadPrivateGameCode(e.Data);
            // A private game code is stored only for a private_match lobby and only once, so the
            // first code read wins. The lobby type checked may have just been set by this event.
            if (privateGameCode != null && AnalysisLobbyTypes.Normalize(_currentMatch.LobbyType) == "private_match" && _currentMatch.PrivateGameCode == null)
            {
                _currentMatch = _currentMatch with { PrivateGameCode = privateGameCode };
                changed = true;
                _logger.LogInformation("Private game code set: {GameCode}", privateGameCode);
            }

            int? lobbyBotsRead = ReadLobbyBots(e.Data);
            if (lobbyBotsRead.HasValue)
            {
                int lobbyBots = lobbyBotsRead.GetValueOrDefault();
                // Bot counts are applied only during the MatchStarting phase of a private match. A
                // count read in any other phase is ignored here.
                if (_phase.GetValueOrDefault() == GamePhase.MatchStarting && AnalysisLobbyTypes.Normalize(_currentMatch.LobbyType) == "private_match")
                {
                    int? currentLobbyBots = _currentMatch.LobbyBots;
                    // The count is updated when it is unset or differs from the read, so repeating
                    // the same count causes no change.
                    if (!(currentLobbyBots.GetValueOrDefault() == lobbyBots && currentLobbyBots.HasValue))
                    {
                        _currentMatch = _currentMatch with { LobbyBots = lobbyBots };
                        changed = true;
                        _logger.LogInformation("Private lobby bots set: {LobbyBots}", lobbyBots);
                    }
                }
            }

            // The key's presence alone marks the host ending; its value is not read. Both null and
            // false count as not yet marked.
            if (e.Data.ContainsKey(EndedByHostKey) && _currentMatch.EndedByHost != true)
            {
                _currentMatch = _currentMatch with { EndedByHost = true };
                changed = true;
                _logger.LogInformation("Match {MatchId} was ended by the host", _currentMatch.MatchId);
            }

            // The latest non-blank external ID replaces any earlier one.
            if (e.Data.TryGetValue("external_match_id", out var externalIdRead) && !string.IsNullOrWhiteSpace(externalIdRead?.ToString()))
            {
                string externalMatchId = externalIdRead.ToString();
                if (externalMatchId != _currentMatch.ExternalMatchId)
                {
                    _currentMatch = _currentMatch with { ExternalMatchId = externalMatchId };
                    changed = true;
                    _logger.LogInformation("External match ID set: {ExternalMatchId}", externalMatchId);
                }
            }

            if (changed)
            {
                // The event carries the map and mode with their confidences and the variant. A
                // change to any field, such as a score or an SR, publishes it as well.
                _currentMatch.LastSemanticUpdate = timestamp;
                shouldPublish = true;
                newMatchInfoEvent = new MatchInfoUpdated(_currentMatch.SessionId, _currentMatch.MatchId, _currentMatch.MapName, _currentMatch.MapConfidence, _currentMatch.GameMode, _currentMatch.ModeConfidence, _currentMatch.ExternalMatchId, _currentMatch.PolicyVersion, timestamp, Guid.NewGuid())
                {
                    ModeVariant = _currentMatch.ModeVariant,
                };
            }
        }

        if (shouldPublish && newMatchInfoEvent != null)
        {
            // The publish runs outside the lock, so the bus handlers cannot block other callers
            // waiting for _stateLock.
            await _eventBus.PublishAsync(newMatchInfoEvent, ct);
            _logger.LogDebug("Published MatchInfoUpdated for {MatchId}: Map={Map} ({MapConf:F2}), Mode={Mode} ({ModeConf:F2})", newMatchInfoEvent.MatchId, newMatchInfoEvent.MapName ?? "unknown", newMatchInfoEvent.MapConfidence.GetValueOrDefault(), newMatchInfoEvent.GameMode ?? "unknown", newMatchInfoEvent.ModeConfidence.GetValueOrDefault());
        }
    }
}
