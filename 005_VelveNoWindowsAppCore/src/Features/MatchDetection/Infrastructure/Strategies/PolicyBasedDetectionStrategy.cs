using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Strategies;

/// <summary>
/// Policy-based detection strategy that wraps OCR with universal policy logic.
/// This implements the universal detection policy system using phase-scoped ROI sets.
/// </summary>
public sealed class PolicyBasedDetectionStrategy : IPolicyDetectionStrategy, IDisposable, MatchDetection.Domain.Ports.ISamplingConfiguration
{
    private readonly ILogger<PolicyBasedDetectionStrategy> _logger;
    private readonly IDetectionPolicyProvider _policyProvider;
    private readonly ICatalogProvider _catalogProvider;
    private readonly IEventBus _eventBus;
    private readonly ITriggerCooldownTracker _cooldownTracker;
    private readonly IEventTtlCache _ttlCache;
    /// <summary>
    /// Optional; when null, semantic evaluation is skipped and MatchesCatalog returns true.
    /// </summary>
    private readonly DetectionPolicies.Application.PolicyEventEvaluator? _policyEvaluator;

    private string _gameId = "unknown";
    /// <summary>
    /// Reassigned on every freeze and unfreeze. The evaluator is keyed by the caller's session id
    /// instead, tracked separately below.
    /// </summary>
    private string _sessionId = Guid.NewGuid().ToString();
    
    // Current frozen policy
    private CompiledDetectionPolicy? _policy;
    
    // Track session and phase for evaluator
    private string? _evaluatorGameSessionId;
    /// <summary>
    /// Lowercased phase of the previous frame, used to spot a return to the lobby from a match
    /// phase.
    /// </summary>
    private string? _lastProcessedPhase;

    // Dedup bookkeeping for "ignoring missing switch target" warnings: OCR keeps sighting
    // the same unknown game ids across the match, so this WARNs once per id per run and
    // logs repeats at DEBUG.
    private readonly ConcurrentDictionary<string, byte> _missingSwitchTargets =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Game identifier.
    /// </summary>
    public string GameId => _gameId;

    /// <summary>
    /// Strategy version from policy.
    /// </summary>
    public string StrategyVersion => _policy?.PolicyVersion ?? "policy_universal_v1.0.0";

    /// <summary>
    /// Indicates if the strategy has a frozen policy.
    /// </summary>
    public bool IsFrozen => _policy != null;

    /// <summary>
    /// Creates a new policy-based detection strategy.
    /// </summary>
    public PolicyBasedDetectionStrategy(
        ILogger<PolicyBasedDetectionStrategy> logger,
        IDetectionPolicyProvider policyProvider,
        ICatalogProvider catalogProvider,
        IEventBus eventBus,
        ITriggerCooldownTracker? cooldownTracker = null,
        IEventTtlCache? ttlCache = null,
        DetectionPolicies.Application.PolicyEventEvaluator? policyEvaluator = null)
    {
        _logger = logger;
        _policyProvider = policyProvider;
        _catalogProvider = catalogProvider;
        _eventBus = eventBus;
        _cooldownTracker = cooldownTracker ?? new InMemoryTriggerCooldownTracker();
        _ttlCache = ttlCache ?? new InMemoryEventTtlCache();
        _policyEvaluator = policyEvaluator;
    }

    /// <summary>
    /// Prewarm policies for common game configurations.
    /// </summary>
    /// <param name="gameId">Game identifier to prewarm</param>
    /// <param name="contexts">Contexts to prewarm for</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Number of successfully prewarmed policies</returns>
    public async Task<int> PrewarmAsync(
        string gameId,
        IEnumerable<DetectionContext> contexts,
        CancellationToken ct = default)
    {
        var warmedCount = 0;

        foreach (var context in contexts)
        {
            var policy = await _policyProvider.GetPolicyAsync(gameId, context, ct);
            if (policy != null)
            {
                warmedCount++;
            }
        }

        return warmedCount;
    }

    /// <summary>
    /// Freezes the policy for a specific game and context.
    /// This MUST be called before any Detect() calls.
    /// </summary>
    public async Task<bool> FreezeForMatchAsync(
        string gameId,
        DetectionContext context,
        CancellationToken ct = default)
    {
        // Lookup happens before any state changes, so a missing policy leaves the current freeze
        // intact.
        var policy = await _policyProvider.GetPolicyAsync(gameId, context, ct);
        if (policy == null)
        {
            return false;
        }

        // Clear trackers if we had an active session (prevents cross-session collisions)
        if (_evaluatorGameSessionId != null)
        {
            // Clears by the evaluator session id. When that id is null, the trackers keep any
            // entries from before.
            _cooldownTracker.ClearSession(_evaluatorGameSessionId);
            _ttlCache.ClearSession(_evaluatorGameSessionId);
        }

        // Start a new session so trackers can't collide with the previous session
        _sessionId = Guid.NewGuid().ToString();

        _policy = policy;
        _gameId = gameId;
        // Forces the next published frame to start a fresh evaluator session under the new game
        // id.
        _evaluatorGameSessionId = null;
        _lastProcessedPhase = null;

        // Catalogs are not initialized eagerly; the evaluator is initialized
        // when its session starts during semantic event evaluation.

        return true;
    }

    /// <summary>
    /// Unfreezes the policy (for cleanup).
    /// </summary>
    public void UnfreezePolicy()
    {
        // Notify evaluator of game session end to clear cached catalog data
        if (_policyEvaluator != null && _evaluatorGameSessionId != null)
        {
            // Fire-and-forget, since this method is synchronous; any exception from the ended
            // session is not observed here.
            _ = _policyEvaluator.EndSessionAsync(_evaluatorGameSessionId);
            _logger.LogDebug("[strategy] Ended evaluator session {SessionId}", _evaluatorGameSessionId);
        }

        // Clear evaluator session tracking (don't touch user's current game session)
        _evaluatorGameSessionId = null;
        _lastProcessedPhase = null;

        _policy = null;
        _gameId = "unknown";
        _sessionId = Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Switches to detection for a different game.
    /// </summary>
    public async Task<bool> SwitchGameAsync(
        string newGameId,
        DetectionContext context,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Switching from game {OldGameId} to {NewGameId}",
            _gameId, newGameId);

        try
        {
            // Check if target game has a policy before tearing down the current session.
            // Otherwise a failed switch would leave a live game with no policy mounted.
            var targetPolicy = await _policyProvider.GetPolicyAsync(newGameId, context, ct);
            if (targetPolicy == null)
            {
                // WARN once per unknown id; repeats are logged at Debug.
                if (_missingSwitchTargets.TryAdd(newGameId, 0))
                {
                    _logger.LogWarning(
                        "No detection policy for {NewGameId} - staying on {GameId}; " +
                        "detection continues under its policy", newGameId, _gameId);
                }
                else
                {
                    _logger.LogDebug("No detection policy for {NewGameId} - staying on {GameId}",
                        newGameId, _gameId);
                }
                return false;
            }

            UnfreezePolicy();

            // Fetches the policy a second time. If that now returns null, the strategy stays
            // unfrozen with game "unknown".
            var success = await FreezeForMatchAsync(newGameId, context, ct);

            if (success)
            {
                _logger.LogInformation("Successfully switched to game {NewGameId}", newGameId);
            }
            else
            {
                _logger.LogWarning("Failed to freeze policy for game {NewGameId}, policy not found",
                    newGameId);
            }

            return success;
        }
        catch (Exception ex)
        {
            // Exceptions, including cancellation, are logged and turn into false. If one is thrown
            // after UnfreezePolicy, the strategy stays unfrozen.
            _logger.LogError(ex, "Error during game switch from {OldGameId} to {NewGameId}",
                _gameId, newGameId);
            return false;
        }
    }
    
    /// <summary>
    /// Checks if OCR text matches catalog with optional allowed IDs constraint.
    /// Delegates to PolicyEventEvaluator for fuzzy matching with map-scoped allowed IDs.
    /// </summary>
    public bool MatchesCatalog(string text, string catalogRef, int fuzzyThreshold, IReadOnlySet<string>? allowedIds = null)
    {
        // Delegate to PolicyEventEvaluator which has OCR normalization and allowed IDs filtering
        return _policyEvaluator?.MatchesCatalog(text, catalogRef, fuzzyThreshold, allowedIds) ?? true;
    }

    /// <summary>
    /// Gets ROI rectangles for a specific game phase using phase-scoped ROI sets.
    /// This implements the SAME REGIONS per phase principle with no implicit fallbacks.
    /// </summary>
    public OcrRegionPlan GetRegionsForPhase(GamePhase phase)
    {
        // Reads the field once into a local so a concurrent unfreeze cannot null it between the
        // check and its use.
        var policy = _policy;
        if (policy == null)
        {
            _logger.LogWarning("[strategy] Policy not frozen - returning empty regions for phase {Phase}. OCR will not process frames until policy is frozen. IsFrozen={IsFrozen}",
                phase, IsFrozen);
            return OcrRegionPlan.Empty;
        }

        // A phase with no ROI set gets an empty plan, the same as having no policy, with no
        // fallback to another phase.
        if (!policy.TryGetRoiSet(phase, out var roiSet) || roiSet == null)
        {
            return OcrRegionPlan.Empty;
        }

        return roiSet.ToRegionPlan();
    }
    
    #region Semantic Event Evaluation
    
    /// <summary>
    /// Processes OCR results and publishes semantic events via policy evaluation.
    /// This is an alternative path that uses PolicyEventEvaluator directly with EvidenceContext.
    /// </summary>
    public async Task<int> PublishSemanticEventsAsync(
        GameSessionId sessionId,
        OcrTextResults results,
        GamePhase phase,
        string? roiSetId = null,
        CancellationToken ct = default)
    {
        var canonicalRoiSetId = roiSetId;
        // Prefers the policy's own ROI set id for this phase over the one the caller passed, so
        // stamped frames use a stable id.
        if (_policy != null && _policy.TryGetRoiSet(phase, out var roiSet) && roiSet != null)
        {
            canonicalRoiSetId = roiSet.RoiSetId;
        }

        var evidenceCtx = new OcrEvidenceContext(
            results,
            phase,
            roiSetId,
            canonicalRoiSetId,
            locale: "en-US");
        
        return await PublishSemanticEventsInternalAsync(sessionId.ToString(), evidenceCtx, results, ct);
    }

    /// <summary>
    /// Publishes semantic events using an enriched evidence context.
    /// </summary>
    private async Task<int> PublishSemanticEventsInternalAsync(
        string sessionId,
        OcrEvidenceContext evidenceCtx,
        OcrTextResults ocrResults,
        CancellationToken ct)
    {
        
        // Use PolicyEventEvaluator for semantic event detection
        if (_policyEvaluator == null)
        {
            _logger.LogTrace("No PolicyEventEvaluator available, skipping semantic event evaluation");
            return 0;
        }
        
        if (string.IsNullOrEmpty(sessionId))
        {
            _logger.LogWarning("No session ID available for semantic event evaluation");
            return 0;
        }

        // Detect game session changes - when switching games, restart evaluator session
        var currentPhase = evidenceCtx.CurrentPhase?.ToLowerInvariant();
        // A move into the lobby from matchstarting, inmatch or matchending restarts the evaluator
        // even under the same session id, so state from one match does not carry into the next.
        var isReturningToLobby = currentPhase == "inlobby" && 
                                 _lastProcessedPhase != null && 
                                 _lastProcessedPhase != "inlobby" &&
                                 (_lastProcessedPhase == "matchending" || 
                                  _lastProcessedPhase == "inmatch" ||
                                  _lastProcessedPhase == "matchstarting");

        if (_evaluatorGameSessionId != sessionId || isReturningToLobby)
        {
            // Game session changed OR returning to lobby - restart evaluator session
            if (_evaluatorGameSessionId != null)
            {
                // Awaited, unlike in UnfreezePolicy, so the old session is fully ended before the
                // new one is initialized.
                await _policyEvaluator.EndSessionAsync(_evaluatorGameSessionId);
                _logger.LogDebug("[strategy] Ended previous evaluator session {OldSessionId} (returnedToLobby={ReturnedToLobby})",
                    _evaluatorGameSessionId, isReturningToLobby);
            }

            // Initialize with the policy's detection pack (ID is an opaque string,
            // so no numeric parsing)
            await _policyEvaluator.InitializeAsync(_gameId);
            _policyEvaluator.StartSession(sessionId, null, null);
            _evaluatorGameSessionId = sessionId;

            _logger.LogInformation("[strategy] Started new evaluator session {SessionId} for game {GameId} (returnedToLobby={ReturnedToLobby}, fromPhase={FromPhase})",
                sessionId, _gameId, isReturningToLobby, _lastProcessedPhase ?? "null");
        }

        // Update last processed phase for next time
        _lastProcessedPhase = currentPhase;

        _logger.LogTrace("Delegating semantic event evaluation to PolicyEventEvaluator for session {SessionId}", sessionId);

        var detectionFrame = ToDetectionFrame(evidenceCtx, ocrResults);
        var result = await _policyEvaluator.ProcessFrameAsync(sessionId, detectionFrame, ct);
        // A null result or a null event list counts as zero events.
        return result?.DetectedEvents?.Count ?? 0;
    }

    /// <summary>
    /// Converts the evidence context to a DetectionFrame for policy evaluator.
    /// </summary>
    private DetectionFrame ToDetectionFrame(OcrEvidenceContext context, OcrTextResults ocrResults)
    {
        // Convert region texts to OcrResult list
        var ocrResultList = new List<OcrResult>();
        if (ocrResults.RegionTexts != null)
        {
            foreach (var (regionId, text) in ocrResults.RegionTexts)
            {
                var regionText = text ?? string.Empty;
                // Unlike the evidence samples, this confidence is not clamped, and blank region
                // texts are kept as empty strings.
                var confidence = ocrResults.RegionConfidences != null &&
                                 ocrResults.RegionConfidences.TryGetValue(regionId, out var regionConfidence)
                    ? regionConfidence
                    : ocrResults.MeanConfidence;

                ocrResultList.Add(new OcrResult(regionId, regionText, confidence));
            }
        }

        var frame = new DetectionFrame
        {
            FrameNumber = context.CurrentFrameId,
            Timestamp = context.Timestamp,
            OcrResults = ocrResultList,
            // Stamp the canonical ROI set and the phase at capture time.
            ActiveRoiSet = context.CurrentRoiSetCanonicalId ?? context.CurrentRoiSet,
            Phase = context.CurrentPhase?.ToLowerInvariant(),
            ContentHash = DetectionFrame.CalculateContentHash(ocrResultList),
            // Empty collections so PolicyEventEvaluator doesn't try to iterate null collections
            Keywords = Array.Empty<KeywordDetection>(),
            Patterns = Array.Empty<PatternMatch>(),
            Entities = Array.Empty<EntityDetection>()
        };
        
        // Debug logging for frame stamping
        _logger.LogTrace(
            "Stamping frame: frame={Id} phaseAtCapture={Phase} roiSet={Roi}",
            context.CurrentFrameId, frame.Phase, frame.ActiveRoiSet);
        
        return frame;
    }
    #endregion

    #region PolicyBasedDetectionStrategy Interface - shim methods (pure OCR policy)
    public OcrMatchSignal? TryDetectStart(OcrTextResults results)
    {
        // Universal policy: start is never detected by a hardcoded word match.
        return null;
    }

    public OcrEndSignal? TryDetectEnd(OcrTextResults results)
    {
        // Universal policy: end is never detected by a hardcoded word match.
        return null;
    }

    private DetectionConfidence MapToConfidence(float score)
    {
        // Bands are checked top-down with inclusive lower bounds, e.g. 0.7 is Medium and 0.69 is
        // Low; NaN falls through to VeryLow.
        return score switch
        {
            >= 0.9f => DetectionConfidence.High,
            >= 0.7f => DetectionConfidence.Medium,
            >= 0.5f => DetectionConfidence.Low,
            _ => DetectionConfidence.VeryLow
        };
    }

    /// <summary>
    /// Gets version metadata for policy provenance tracking.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetPolicyMetadata()
    {
        var metadata = new Dictionary<string, string>();
        if (_policy != null)
        {
            metadata["Policy.Version"] = _policy.PolicyVersion;
            metadata["Policy.StrategyVersion"] = StrategyVersion;
        }
        return metadata;
    }

    /// <summary>
    /// Gets the interval for a specific phase from policy defaults.
    /// Implements IDetectionStrategy.GetInterval
    /// </summary>
    public TimeSpan? GetInterval(GamePhase phase)
    {
        var policy = _policy;
        if (policy == null)
            return null;
        
        // The phase key is the lowercased enum name. Missing or non-positive rates return null,
        // leaving the choice to the caller.
        if (policy.Defaults.SamplingRatesMs.TryGetValue(phase.ToString().ToLowerInvariant(), out var interval) 
            && interval > 0)
        {
            return TimeSpan.FromMilliseconds(interval);
        }
        
        return null;
    }

    private static string? NormalizeValue(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            return value.Trim();
        // Null, empty or whitespace input is returned unchanged instead of being turned into an
        // empty string.
        return value;
    }

    private static IReadOnlyDictionary<string, string> ConvertDataToStrings(IReadOnlyDictionary<string, object> data)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in data)
        {
            // Null values are dropped, so their keys do not appear in the result.
            if (kvp.Value != null)
                result[kvp.Key] = kvp.Value.ToString() ?? string.Empty;
        }
        return result;
    }

    /// <summary>
    /// Disposes strategy resources.
    /// </summary>
    public void Dispose()
    {
        // Disposes the injected evaluator too, so this instance owns its lifetime once it has been
        // passed in.
        _policyEvaluator?.Dispose();
    }

    #endregion
}
