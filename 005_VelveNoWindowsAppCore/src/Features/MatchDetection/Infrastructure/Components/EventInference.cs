/*
 * Forwards each OCR snapshot to a swappable detection strategy and returns how many events that
 * strategy published. A subscription to MatchPhaseChangedEvent is opened in the constructor and
 * released in Dispose. It keeps the latest phase, which is used only in log output. UpdateStrategy
 * must run before detection does anything; until then, and after Dispose, each call logs a warning
 * and returns 0. One lock guards strategy swaps, bus-driven phase updates and disposal.
 */
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
///     Thread-safe orchestrator coordinating event inference logic components.
///     This component delegates to a dedicated strategy interface (set via UpdateStrategy).
/// </summary>
public sealed class EventInference : IEventInference, IDisposable
{
    private readonly ILogger<EventInference> _logger;
    private readonly IEventBus _eventBus;
    /// <summary>
    /// Null until UpdateStrategy assigns it; Dispose sets it back to null.
    /// </summary>
    private IPolicyDetectionStrategy _strategy;
    private IDisposable _phaseChangeSubscription;
    private readonly object _lock = new();

    // Track current phase for metadata enrichment only (not for event publishing)
    private GamePhase _currentPhase = GamePhase.InLobby;

    public EventInference(
        ILogger<EventInference> logger,
        IEventBus eventBus)
    {
        _logger = logger;
        _eventBus = eventBus;

        // Subscribe to phase changes for metadata enrichment
        _phaseChangeSubscription = eventBus.Subscribe<MatchPhaseChangedEvent>(OnPhaseChanged);
    }

    public void UpdateStrategy(IPolicyDetectionStrategy strategy)
    {
        lock (_lock)
        {
            _strategy = strategy;
            // Reset takes the same lock again, which works because C# monitor locks are reentrant
            // on the owning thread.
            Reset();
            _logger.LogDebug(
                "Event inference updated with strategy version {Version}",
                strategy.StrategyVersion);
        }
    }

    public async Task<int> DetectAndPublishAsync(
        GameSessionId sessionId,
        string gameId,
        OcrTextResults results,
        long timestampTicks,
        GamePhase phase,
        IReadOnlyDictionary<string, string> metadata,
        CancellationToken ct)
    {
        if (_strategy == null)
        {
            _logger.LogWarning("Cannot detect events - no strategy configured");
            return 0;
        }

        var eventsPublished = 0;
        var now = DateTimeOffset.UtcNow;

        // Build enriched metadata with policy information
        var enrichedMetadata = BuildEnrichedMetadata(metadata);

        // Overwrites the phase that OnPhaseChanged may have stored, so whichever arrived last
        // wins.
        _currentPhase = phase;

        // Delegate to policy-specific strategy
        // Note: Strategies are expected to use results.Timestamp (snapshot time)
        // for any event-time (not system-time) determinations
        if (_strategy != null)
        {
            // Prefers the canonical ROI set key and falls back to RoiSetId only when the canonical
            // key is absent. For example, {"RoiSetId": "a"} yields "a". Null metadata yields a
            // null roiSetId.
            var roiSetId = metadata?.GetValueOrDefault("RoiSetCanonicalId")
                           ?? metadata?.GetValueOrDefault("RoiSetId");
            eventsPublished +=
                await _strategy.PublishSemanticEventsAsync(sessionId, results, phase, roiSetId, ct);
        }

        return eventsPublished;
    }

    public void Reset()
    {
        lock (_lock)
        {
            _logger.LogDebug("Event inference orchestrator reset (phase={Phase})", _currentPhase);
        }
    }

    /// <summary>
    /// Writes in three passes, and a later write to the same key replaces an earlier one. The
    /// passes are caller entries, then strategy entries prefixed with "Policy.", then the fixed
    /// Inference keys. The prefix keeps a strategy key "Name" from clobbering a caller key "Name",
    /// but a caller's "Inference.Version" is always replaced.
    /// </summary>
    private Dictionary<string, string> BuildEnrichedMetadata(
        IReadOnlyDictionary<string, string> metadata)
    {
        var enriched = new Dictionary<string, string>();

        // Copy original metadata
        if (metadata != null)
        {
            foreach (var kvp in metadata)
            {
                enriched[kvp.Key] = kvp.Value;
            }
        }

        // Add policy-specific metadata
        if (_strategy != null)
        {
            var policyMetadata = _strategy.GetPolicyMetadata();
            foreach (var kvp in policyMetadata)
            {
                enriched[$"Policy.{kvp.Key}"] = kvp.Value;
            }
        }

        // Add inference metadata
        enriched["Inference.Version"] = "1.0";
        // The "O" format gives a round-trippable ISO 8601 UTC string.
        enriched["Inference.Timestamp"] = DateTimeOffset.UtcNow.ToString("O");

        return enriched;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // The null-conditional call tolerates a subscription that was never set.
            _phaseChangeSubscription?.Dispose();
            _strategy = null;
            Reset();
        }
    }

    private Task OnPhaseChanged(MatchPhaseChangedEvent evt, CancellationToken ct)
    {
        lock (_lock)
        {
            // Runs on the event bus's thread, so the shared lock serialises this write against
            // UpdateStrategy and Dispose.
            _currentPhase = evt.NewPhase;
            _logger.LogDebug("Phase updated to {Phase} from MatchPhaseChangedEvent", evt.NewPhase);
        }

        // The handler's work is synchronous, so it hands back an already completed task.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns null only when both inputs are null. Primary is copied last, so it wins on clashes.
    /// For example, primary {k:1} and secondary {k:2, j:3} give {k:1, j:3}.
    /// </summary>
    private static IReadOnlyDictionary<string, string> MergeMetadata(
        IReadOnlyDictionary<string, string> primary,
        IReadOnlyDictionary<string, string> secondary)
    {
        if (primary == null && secondary == null) return null;

        var merged = new Dictionary<string, string>();

        if (secondary != null)
        {
            foreach (var kvp in secondary)
            {
                merged[kvp.Key] = kvp.Value;
            }
        }

        if (primary != null)
        {
            foreach (var kvp in primary)
            {
                merged[kvp.Key] = kvp.Value;
            }
        }

        return merged;
    }
}
