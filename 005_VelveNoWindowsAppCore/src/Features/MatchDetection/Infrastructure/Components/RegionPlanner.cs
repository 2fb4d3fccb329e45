using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
/// Plans OCR regions for the capture loop by combining the active strategy's regions
/// with the per-game <see cref="DetectionContext"/>.
///
/// The strategy provides the region data; the planner is responsible for:
///   - holding the strategy pushed in through <see cref="UpdateStrategy"/>,
///   - applying per-context adjustments (resolution scaling, display-profile tweaks), and
///   - caching plans so the capture loop is not super-hot.
/// </summary>
public sealed class RegionPlanner : IRegionPlanner, IDisposable
{
    private readonly ILogger<RegionPlanner> _logger;
    private readonly IMatchStateProvider? _matchStateProvider;
    /// <summary>
    /// The key carries phase, context, map/mode knowledge and lobby type, so a plan built for one
    /// combination is never reused for another.
    /// </summary>
    private readonly Dictionary<(VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase phase, string contextKey, string stateKey, string lobbyTypeOnScreen), OcrRegionPlan> _planCache = new();

    private IPolicyDetectionStrategy? _strategy;
    private string? _lastStrategyVersion;
    private readonly object _lock = new();

    public RegionPlanner(ILogger<RegionPlanner> logger, IMatchStateProvider? matchStateProvider = null)
    {
        _logger = logger;
        _matchStateProvider = matchStateProvider;
    }

    /// <summary>
    /// Stage the strategy the next <see cref="GetRegionsForPhase"/> call should
    /// consult. A new strategy version clears the plan cache.
    /// </summary>
    public void UpdateStrategy(IPolicyDetectionStrategy strategy)
    {
        // Swapping the strategy and its version under one lock keeps a reader from pairing a new
        // strategy with the old version.
        lock (_lock)
        {
            if (_lastStrategyVersion != strategy.StrategyVersion)
            {
                _planCache.Clear();
                _lastStrategyVersion = strategy.StrategyVersion;
                _logger.LogDebug("Region planner updated with strategy version {Version}, cache cleared", strategy.StrategyVersion);
            }

            _strategy = strategy;
        }
    }

    public OcrRegionPlan GetRegionsForPhase(VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase phase, DetectionContext context)
    {
        // Strategy and version are snapshotted together so the rest of the call works from one
        // consistent pair even if UpdateStrategy runs meanwhile.
        IPolicyDetectionStrategy? strategy;
        string? strategyVersion;
        lock (_lock)
        {
            strategy = _strategy;
            strategyVersion = _lastStrategyVersion;
        }
        if (strategy == null)
        {
            _logger.LogWarning("No strategy configured, returning empty region plan");
            return OcrRegionPlan.Empty;
        }

        // Include state in cache key — different regions for each config state
        var hasMap = _matchStateProvider?.HasDetectedData("map") ?? false;
        var hasMode = _matchStateProvider?.HasDetectedData("mode") ?? false;
        // Lobby type rides on the cache key too — the plan differs per lobby type on screen.
        var lobbyTypeOnScreen = _matchStateProvider?.GetLobbyTypeOnScreen();

        var contextKey = MakeContextKey(context);
        var stateKey = MakeStateKey(hasMap, hasMode);
        // "*" means no provider, so lobby gating never runs; "-" means a provider reported no
        // lobby type, so every gated region is dropped. The two must not share a cache entry.
        var lobbyTypeKey = _matchStateProvider != null ? (lobbyTypeOnScreen ?? "-") : "*";
        var cacheKey = (phase, contextKey, stateKey, lobbyTypeKey);

        // The plan is built outside the lock, so two callers can build the same key at once; the
        // later one leaves the first cached plan in place.
        lock (_lock)
        {
            if (_planCache.TryGetValue(cacheKey, out var cachedPlan))
                return cachedPlan;
        }

        var plan = strategy.GetRegionsForPhase(phase);
        if (plan.Regions.Count == 0)
        {
            // Empty strategy plans are cached too, so a phase without regions does not ask the
            // strategy again on every tick.
            lock (_lock) { if (_lastStrategyVersion == strategyVersion) _planCache[cacheKey] = OcrRegionPlan.Empty; }
            return OcrRegionPlan.Empty;
        }

        // Apply context-specific adjustments.
        var adjustedRegions = ApplyContextAdjustments(plan.Regions, context);

        // State-based region reduction for InMatch:
        // When map/mode are already known, drop the map/mode regions that are not
        // pinned by a trigger.
        if (phase == VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase.InMatch && (hasMap || hasMode))
        {
            // Matching is by substring of the region id, case-insensitive, so any id containing
            // "map" or "mode" counts, e.g. "gamemode_banner".
            var reduced = DropKnownMapModeRegions(adjustedRegions, hasMap, hasMode);
            if (reduced.Count < adjustedRegions.Count)
            {
                _logger.LogInformation("[region-filter] Filtered {FilteredCount} opportunistic regions (hasMap={HasMap}, hasMode={HasMode}), {RemainingCount} regions remain",
                    adjustedRegions.Count - reduced.Count, hasMap, hasMode, reduced.Count);
            }
            adjustedRegions = reduced;
        }

        // Drop the regions gated on a lobby type that isn't the one on screen. An unknown
        // lobby type drops every gated region.
        if (_matchStateProvider != null)
        {
            // Runs after the map/mode reduction, so the logged difference counts only lobby-gated
            // regions.
            var gated = DropRegionsGatedOnLobbyType(adjustedRegions, lobbyTypeOnScreen);
            if (gated.Count < adjustedRegions.Count)
            {
                _logger.LogDebug(
                    "[region-filter] {Phase}: {Count} region(s) not read while the lobby reads {LobbyType} ({Regions})",
                    phase, adjustedRegions.Count - gated.Count, lobbyTypeOnScreen ?? "unknown",
                    string.Join(", ", adjustedRegions.Except(gated).Select(r => r.Id)));
            }
            adjustedRegions = gated;
        }

        // Per-phase read gating: a region whose `read_if` names phases other than the
        // current one has its read condition cleared in this phase's plan.
        adjustedRegions = ApplyReadIfPhases(adjustedRegions, phase);

        // Generate deterministic ROI set ID with context
        var roiSetId = GenerateRoiSetId(phase, adjustedRegions, strategyVersion, contextKey, stateKey);

        var finalPlan = new OcrRegionPlan(roiSetId, adjustedRegions)
        {
            CanonicalId = plan.CanonicalId,
            Tags = plan.Tags
        };

        // Cache the plan
        lock (_lock)
        {
            // Plans are stored only after the strategy snapshot was taken; a plan built from a
            // strategy version that is no longer current is returned but not stored.
            if (_lastStrategyVersion == strategyVersion && !_planCache.ContainsKey(cacheKey))
                _planCache[cacheKey] = finalPlan;
        }

        _logger.LogTrace("Created region plan for {Phase} with context {ContextKey}, state {StateKey}: {RegionCount} regions, RoiSetId={RoiSetId}",
            phase, contextKey, stateKey, adjustedRegions.Count, roiSetId);
        return finalPlan;
    }

    private static string MakeContextKey(DetectionContext context) =>
        $"{context.VerticalResolution}|{context.AspectRatio}|{context.DisplayProfile}";

    /// <summary>
    /// Bucket for which map/mode are already known so the cached plan can drop their regions.
    /// </summary>
    private static string MakeStateKey(bool hasMap, bool hasMode) =>
        (hasMap, hasMode) switch
        {
            (true, true) => "minimal",
            (false, false) => "full",
            (true, false) => "need_mode",
            _ => "need_map"
        };

    /// <summary>
    /// Remove map/mode regions once the value is already known, keeping those pinned by a trigger.
    /// </summary>
    public static List<OcrRegion> DropKnownMapModeRegions(
        IReadOnlyList<OcrRegion> regions,
        bool hasMap,
        bool hasMode)
    {
        var result = new List<OcrRegion>(regions.Count);
        foreach (var region in regions)
        {
            var id = region.Id;
            var mapCarryRedundant = hasMap && id.Contains("map", StringComparison.OrdinalIgnoreCase);
            var modeCarryRedundant = hasMode && id.Contains("mode", StringComparison.OrdinalIgnoreCase);
            // A trigger pin wins over redundancy: the region stays even when its map or mode is
            // already known.
            if ((mapCarryRedundant || modeCarryRedundant) && region.PinnedByTrigger)
            {
                // Keep trigger-pinned map/mode regions.
                result.Add(region);
                continue;
            }

            if (mapCarryRedundant || modeCarryRedundant)
            {
                continue;
            }

            result.Add(region);
        }

        return result;
    }

    /// <summary>
    /// Keep regions without a lobby-type gate, and gated regions only when the lobby type on
    /// screen is one of theirs (case-insensitive). An unknown (null) lobby type drops every
    /// gated region.
    /// </summary>
    public static List<OcrRegion> DropRegionsGatedOnLobbyType(
        IReadOnlyList<OcrRegion> regions,
        string? lobbyTypeOnScreen)
    {
        var result = new List<OcrRegion>(regions.Count);
        foreach (var region in regions)
        {
            var gate = region.ReadWhenLobbyTypes;
            // An empty or null gate means the region is ungated. A null lobby type never satisfies
            // a non-empty gate.
            if (gate == null || gate.Count == 0 || (lobbyTypeOnScreen != null && gate.Contains(lobbyTypeOnScreen, StringComparer.OrdinalIgnoreCase)))
            {
                result.Add(region);
            }
        }

        return result;
    }

    /// <summary>
    /// Clear the <see cref="OcrRegion.ReadIf"/> condition of every region whose condition lists
    /// phases that don't include <paramref name="phase"/> (lower-cased name); all other regions
    /// pass through unchanged.
    /// </summary>
    public static List<OcrRegion> ApplyReadIfPhases(IReadOnlyList<OcrRegion> regions, VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase phase)
    {
        // The phase name is lower-cased before lookup, so ReadIf phases must be listed in lower
        // case to match, e.g. "inmatch".
        var phaseKey = phase.ToString().ToLowerInvariant();
        var result = new List<OcrRegion>(regions.Count);
        foreach (var region in regions)
        {
            var phases = region.ReadIf?.Phases;
            // Clearing ReadIf makes the region read unconditionally in this phase; it is not
            // dropped.
            result.Add(phases is { Count: > 0 } && !phases.Contains(phaseKey)
                ? region with { ReadIf = null }
                : region);
        }

        return result;
    }

    private List<OcrRegion> ApplyContextAdjustments(
        IReadOnlyList<OcrRegion> regions,
        DetectionContext context)
    {
        var adjusted = new List<OcrRegion>(regions.Count);
        foreach (var region in regions)
        {
            var adjustedRegion = ApplyResolutionScaling(region, context);
            var profileAdjusted = ApplyDisplayProfileAdjustments(adjustedRegion, context);
            adjusted.Add(profileAdjusted);
        }

        return adjusted;
    }

    private OcrRegion ApplyResolutionScaling(OcrRegion region, DetectionContext context)
    {
        // Resolution scaling hook — the region passes through unchanged.
        return region;
    }

    private OcrRegion ApplyDisplayProfileAdjustments(OcrRegion region, DetectionContext context)
    {
        return region;
    }

    private string GenerateRoiSetId(
        VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase phase,
        IReadOnlyList<OcrRegion> regions,
        string? strategyVersion,
        string contextKey,
        string stateKey)
    {
        using var sha256 = SHA256.Create();

        var sb = new StringBuilder();
        sb.Append(phase.ToString());
        sb.Append('|');
        sb.Append(strategyVersion ?? "unknown");
        sb.Append('|');
        sb.Append(contextKey);
        sb.Append('|');
        sb.Append(stateKey);
        sb.Append('|');

        foreach (var region in regions)
        {
            sb.Append($"{region.Id}:{region.X},{region.Y},{region.Width},{region.Height};");
        }

        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
        // 6 hash bytes give exactly 8 base64 characters with no padding; the character swaps make
        // the id URL-safe.
        var hashString = Convert.ToBase64String(hashBytes, 0, 6).Replace('+', '-').Replace('/', '_').TrimEnd('=');

        // Prefix with phase and state so different state configs produce different IDs
        return $"{phase}_{stateKey}_{hashString}";
    }

    public void Dispose()
    {
        // Dispose does not reset the version, so a later UpdateStrategy with the same version
        // keeps the cache empty but does not log.
        lock (_lock)
        {
            _planCache.Clear();
            _strategy = null;
        }
    }
}
