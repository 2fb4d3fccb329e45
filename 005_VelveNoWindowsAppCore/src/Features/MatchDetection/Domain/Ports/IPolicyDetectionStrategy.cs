using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Port that decouples detection strategies from chk-ult.v1 <c>policies</c> (JSON). Implementations NEVER parse or
/// interpret OCR text as JSON — the antecedent <see cref="IOcrDetectionService"/> is the sole carrier of
/// <see cref="OcrDetectionResult"/>; this port performs ONLY textual matching (contains/regex/fuzzy) against the catalog.
/// Lifecycle (one instance per orchestrator, NOT singleton): Prewarm → FreezeForMatch → ... → UnfreezePolicy.
/// </summary>
public interface IPolicyDetectionStrategy : IDisposable
{
    /// <summary>The game this strategy was prewarmed for (frozen).</summary>
    string GameId { get; }

    /// <summary>Version of the policy bundle hashed at prewarm.</summary>
    string StrategyVersion { get; }

    /// <summary>Builds the prewarm cache. NEVER interpret OCR text as JSON.</summary>
    Task<int> PrewarmAsync(string gameId, IEnumerable<DetectionContext> contexts, CancellationToken ct = default);

    /// <summary>Freezes the policy: NO policy reads after this; Update strategyVersion.</summary>
    Task<bool> FreezeForMatchAsync(string gameId, DetectionContext context, CancellationToken ct = default);

    /// <summary>End-of-session dispose so the next prewarm can build a fresh cache.</summary>
    void UnfreezePolicy();

    /// <summary>Selective reload (same game → no-op). Throws <see cref="MatchDetectionException"/> with StrategySwitchInvariantViolated.</summary>
    Task<bool> SwitchGameAsync(string newGameId, DetectionContext context, CancellationToken ct = default);

    /// <summary>Return cached Phase_1_ROIs / Phase_2_ROIs per phase. From disk NEVER during recording.</summary>
    OcrRegionPlan GetRegionsForPhase(GamePhase phase);

    /// <summary>Detects match START — NO JSON parsing of OCR text.</summary>
    OcrMatchSignal TryDetectStart(OcrTextResults results);

    /// <summary>Detects match END — NO JSON parsing of OCR text.</summary>
    OcrEndSignal TryDetectEnd(OcrTextResults results);

    /// <summary>Policy-driven publish path: emits matched catalog ids as IPC events.</summary>
    Task<int> PublishSemanticEventsAsync(GameSessionId sessionId, OcrTextResults results, GamePhase phase, string roiSetId = null, CancellationToken ct = default);

    /// <summary>Per-game strategy metadata for <c>GET /strategies</c> (stratum 2 — never touches the record).</summary>
    IReadOnlyDictionary<string, string> GetPolicyMetadata();

    /// <summary>Whether the policy is frozen.</summary>
    bool IsFrozen { get; }

    /// <summary>
    /// Policy-driven match SCOPING: whether the normalized OCR <c>text</c> matches the <c>catalog_ref</c>
    /// (external <see cref="System.Text.Json.JsonElement"/>, pattern-reuse retained). Resolves the named
    /// OCR_Catalogs section from the FROZEN policy bundle, matches text against catalog NEEDLES (EXACT contains
    /// or fuzzy ≥ threshold — NEVER parsed as JSON), optionally restricted
    /// to <paramref name="allowedIds"/> (TargetStatKeys — the catalog↔adjudication binding). Catalog id STRINGS
    /// are scoping control vocabulary, never compared against the record vocabularies. Strategies WITHOUT
    /// a loaded policy (the policy-less BAR decoder) return true (the catalog is inert — no scoping).
    /// </summary>
    bool MatchesCatalog(string text, string catalogRef, int fuzzyThreshold, IReadOnlySet<string> allowedIds = null) => true;
}
