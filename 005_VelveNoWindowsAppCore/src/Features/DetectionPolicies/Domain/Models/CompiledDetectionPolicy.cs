using System.Collections.Immutable;
using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// A fully compiled detection policy ready for runtime use.
/// All keywords are pre-normalized, regexes compiled, ROIs validated.
/// </summary>
public sealed class CompiledDetectionPolicy
{
    /// <summary>Policy version (if applicable).</summary>
    public string PolicyVersion { get; }

    /// <summary>Normalization policy version (derived from policy and schema).</summary>
    public string NormalizationPolicyVersion { get; }

    /// <summary>Policy content hash for cache invalidation.</summary>
    public string ContentHash { get; }

    /// <summary>Current compiled context (profile, locale).</summary>
    public DetectionContext Context { get; }
    /// <summary>Canonical compiled defaults for normalization metadata.</summary>
    public CompiledPolicyDefaults Defaults { get; }

    /// <summary>Minimum confidence threshold (0-100).</summary>
    public float MinConfidence { get; }

    /// <summary>Maximum result age for cached detection results.</summary>
    public TimeSpan MaxResultAge { get; }

    /// <summary>
    /// Normalized keyword dictionaries by category.
    /// Key: category name (e.g., "rankHighElo")
    /// Value: Set of normalized keywords
    /// </summary>
    public IReadOnlyDictionary<string, HashSet<string>> Keywords { get; }

    /// <summary>
    /// Validated and compiled regex patterns by category.
    /// Key: category name (e.g., "scoreFormat")
    /// Value: Array of compiled regex patterns (multiple patterns = OR matching)
    /// </summary>
    public IReadOnlyDictionary<string, CompiledPattern[]> Patterns { get; }

    /// <summary>
    /// ROI (Region of Interest) sets by phase.
    /// Key: phase name (e.g., "postGame", "lobby")
    /// Value: ROI set with validated regions
    /// </summary>
    public IReadOnlyDictionary<string, CompiledRoiSet> RoiSets { get; }

    /// <summary>
    /// Pre-computed ROI sets by GamePhase enumeration.
    /// Computed once at policy compilation time to avoid O(n) filter per request.
    /// </summary>
    public ImmutableDictionary<GamePhase, CompiledRoiSet> RoiSetsByPhase { get; }

    /// <summary>
    /// Sampling rates by phase.
    /// Key: phase name (e.g., "postGame")
    /// Value: Time interval between detections
    /// </summary>
    public IReadOnlyDictionary<string, TimeSpan> SamplingRates { get; }

    /// <summary>
    /// Minimum evidence count by phase.
    /// Key: phase name (e.g., "postGame")
    /// Value: Minimum positive evidence signals required
    /// </summary>
    public IReadOnlyDictionary<string, int> MinEvidenceCount { get; }

    /// <summary>
    /// Semantic event definitions by ID.
    /// Key: event ID (e.g., "postGame.victory")
    /// Value: Compiled event definition
    /// </summary>
    public ImmutableDictionary<string, CompiledSemanticEvent> SemanticEvents { get; }

    /// <summary>
    /// Semantic events in policy order for deterministic decision precedence.
    /// Multiple events can match in the same frame; callers should process this
    /// stable collection instead of iterating the lookup dictionary.
    /// </summary>
    public ImmutableArray<CompiledSemanticEvent> SemanticEventsInPolicyOrder { get; }

    /// <summary>
    /// Finite state machine for game state tracking.
    /// </summary>
    public CompiledStateMachine StateMachine { get; }

    /// <summary>
    /// Policy evaluation guards (conflict handling, mode resolution).
    /// </summary>
    public PolicyGuards Guards { get; }

    /// <summary>
    /// Optional catalog-backed fallback lobby type when all lobby triggers are
    /// unmatched but lobby evidence remains confident enough for safe fallback.
    /// </summary>
    public string? FallbackLobbyType { get; }
    /// <summary>
    /// Optional positive-authority duration threshold for match-end tokens.
    /// </summary>
    public TimeSpan? MinMatchDuration { get; }
    /// <summary>
    /// UTC timestamp when policy was compiled.
    /// </summary>
    public DateTimeOffset CompiledAtUtc { get; }

    /// <summary>
    /// Get staleness of this policy (time since compilation).
    /// </summary>
    public TimeSpan Staleness => DateTimeOffset.UtcNow - CompiledAtUtc;

    /// <summary>
    /// Time-to-live for this policy (policy becomes stale after this duration).
    /// </summary>
    public TimeSpan TimeToLive { get; set; } = TimeSpan.FromHours(1);

    /// <summary>
    /// Required constructor for initializing every decision-ready policy.
    /// </summary>
    public CompiledDetectionPolicy(
        string policyVersion,
        int schemaVersion,
        string contentHash,
        DetectionContext context,
        float minConfidence,
        TimeSpan maxResultAge,
        IReadOnlyDictionary<string, HashSet<string>> keywords,
        IReadOnlyDictionary<string, CompiledPattern[]> patterns,
        IReadOnlyDictionary<string, CompiledRoiSet> roiSets,
        IReadOnlyDictionary<string, TimeSpan> samplingRates,
        IReadOnlyDictionary<string, int> minEvidenceCount,
        IReadOnlyList<CompiledSemanticEvent> semanticEvents,
        CompiledStateMachine stateMachine,
        PolicyGuards guards,
        string? fallbackLobbyType = null,
        TimeSpan? minMatchDuration = null)
    {
        FallbackLobbyType = fallbackLobbyType;
        MinMatchDuration = minMatchDuration;
        PolicyVersion = policyVersion;
        // The schema version is folded into this string, so two compilations of one policy version
        // under different schemas never share normalization metadata; ToString splits on the '@'
        // to show it again.
        NormalizationPolicyVersion = $"{policyVersion}@v{schemaVersion}";
        ContentHash = contentHash;
        Context = context;
        MinConfidence = minConfidence;
        MaxResultAge = maxResultAge;
        Keywords = keywords;
        Patterns = patterns;
        RoiSets = roiSets;
        SamplingRates = samplingRates;
        MinEvidenceCount = minEvidenceCount;
        // A null event list becomes an empty array, so callers can iterate
        // SemanticEventsInPolicyOrder without a null check.
        SemanticEventsInPolicyOrder = semanticEvents is null
            ? ImmutableArray<CompiledSemanticEvent>.Empty
            : semanticEvents.ToImmutableArray();
        // Keys are lower-cased event IDs, so two events whose IDs differ only in case make
        // ToImmutableDictionary throw on the duplicate key. Lookups go through GetSemanticEvent,
        // which lower-cases the requested ID the same way.
        SemanticEvents = SemanticEventsInPolicyOrder.ToImmutableDictionary(
            e => e.EventId.ToLowerInvariant(),
            e => e,
            StringComparer.Ordinal);
        StateMachine = stateMachine;
        Guards = guards;
        // Staleness is measured from this moment, not from when the policy source was written, so
        // every recompile resets it to zero.
        CompiledAtUtc = DateTimeOffset.UtcNow;

        // Pre-compute the phase-indexed ROI lookup so per-frame lookups avoid a linear filter.
        // Each phase must map to exactly one ROI set.
        var phaseCounts = roiSets.Values
            .GroupBy(s => s.PhaseEnum)
            .Where(g => g.Count() > 1)
            .ToList();
        // Duplicates are rejected here with a message listing the phases; without this check
        // ToImmutableDictionary below would still throw on the repeated key, but with a less
        // useful message.
        if (phaseCounts.Any())
        {
            var dupes = string.Join(", ", phaseCounts.Select(d => d.Key));
            throw new InvalidOperationException($"Multiple ROI sets found for phases: {dupes}. Each phase should have exactly one ROI set.");
        }
        // Only PhaseEnum matters for this index; the string keys of roiSets are ignored, so two
        // sets under different names with the same phase count as duplicates.
        RoiSetsByPhase = roiSets.Values.ToImmutableDictionary(s => s.PhaseEnum, s => s);
        
        // Built from the same inputs as the properties above, so the millisecond view always
        // agrees with them.
        Defaults = new CompiledPolicyDefaults(minConfidence, maxResultAge, samplingRates, minEvidenceCount);
    }

    /// <summary>
    /// Try to get sampling rate for a phase.
    /// </summary>
    public TimeSpan GetSamplingRate(string phase) =>
        SamplingRates.TryGetValue(phase.ToLowerInvariant(), out var rate) ? rate : TimeSpan.FromSeconds(2);

    /// <summary>
    /// Try to get minimum evidence count for a phase.
    /// </summary>
    public int GetMinEvidenceCount(string phase) =>
        MinEvidenceCount.TryGetValue(phase.ToLowerInvariant(), out var count) ? count : 2;

    /// <summary>
    /// Try to get ROI set for a phase.
    /// </summary>
    public CompiledRoiSet? GetRoiSet(string phase) =>
        RoiSets.TryGetValue(phase.ToLowerInvariant(), out var roi) ? roi : null;

    /// <summary>
    /// Try to get ROI set for a GamePhase from the pre-computed index.
    /// O(1) lookup.
    /// </summary>
    public bool TryGetRoiSet(GamePhase phase, out CompiledRoiSet? roiSet)
        => RoiSetsByPhase.TryGetValue(phase, out roiSet);

    /// <summary>
    /// Convert a phase-specific compiled ROI set into the explicit region plan consumed by an OCR adapter.
    /// </summary>
    public OcrRegionPlan ToRegionPlan(GamePhase phase)
        => TryGetRoiSet(phase, out var roiSet) && roiSet is not null
            ? roiSet.ToRegionPlan()
            : OcrRegionPlan.Empty;

    /// <summary>
    /// Check if text matches any keyword in a category.
    /// Text is upper-cased (invariant) before an ordinal comparison.
    /// </summary>
    public bool MatchesKeywords(string text, string category)
    {
        // Category keys are expected in lower case; a category stored with upper-case letters can
        // never be found by this lookup and the method returns false.
        if (!Keywords.TryGetValue(category.ToLowerInvariant(), out var keywords))
            return false;

        // Only the text is upper-cased; the stored keywords are compared ordinally as they stand,
        // so a keyword containing lower-case letters never matches. An empty keyword matches any
        // text.
        text = text.ToUpperInvariant();
        return keywords.Any(k => text.Contains(k, StringComparison.Ordinal));
    }

    /// <summary>
    /// Check if text matches any pattern in a category.
    /// </summary>
    public bool MatchesPatterns(string text, string category)
    {
        // Same lower-case key rule as keywords; patterns are tried in array order and the first
        // match wins, so a category with an empty array returns false.
        if (!Patterns.TryGetValue(category.ToLowerInvariant(), out var patterns))
            return false;

        foreach (var pattern in patterns)
        {
            // IsMatch does not catch regex timeouts, so a RegexMatchTimeoutException from any
            // pattern propagates to the caller.
            if (pattern.IsMatch(text))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Get semantic event definition by ID.
    /// </summary>
    public CompiledSemanticEvent? GetSemanticEvent(string eventId) =>
        SemanticEvents.TryGetValue(eventId.ToLowerInvariant(), out var evt) ? evt : null;

    /// <summary>
    /// Get sampling rate for a state in the finite state machine.
    /// </summary>
    public TimeSpan? GetStateSamplingRate(string currentState)
    {
        if (StateMachine == null)
            return null;

        // State keys are looked up lower-cased, like the other phase and category lookups.
        if (!StateMachine.States.TryGetValue(currentState.ToLowerInvariant(), out var state))
            return null;

        return state.SamplingRate;
    }

    /// <summary>
    /// Get diagnostic ToString for policy audit/logging.
    /// </summary>
    public override string ToString()
    {
        // Relies on the "policy@vN" shape built in the constructor; index 1 always exists because
        // the constructor always inserts the '@'.
        return $"Policy v{PolicyVersion} (schema v{NormalizationPolicyVersion.Split('@')[1]}), " +
               $"Context: {Context.DisplayProfile}/{Context.Locale}, " +
               $"Keywords: {Keywords.Count} categories, " +
               $"Patterns: {Patterns.Count} categories, " +
               $"ROIs: {RoiSets.Count} phases, " +
               $"Events: {SemanticEvents.Count}, " +
               $"StateMachine: {(StateMachine != null ? "Yes" : "No")}";
    }
}

/// <summary>
/// Compiled regex pattern ready for efficient matching.
/// </summary>
public sealed class CompiledPattern
{
    private readonly Regex _regex;
    private readonly string _pattern;

    public CompiledPattern(string pattern, RegexOptions options)
    {
        _pattern = pattern;
        // Compiled and CultureInvariant are always added on top of the caller's options, so
        // matching never depends on the current culture.
        options |= RegexOptions.Compiled | RegexOptions.CultureInvariant;
        _regex = new Regex(pattern, options);
    }

    /// <summary>
    /// Test if text matches this pattern.
    /// </summary>
    public bool IsMatch(string input) => _regex.IsMatch(input);

    /// <summary>
    /// Try to match, returning false if matching fails.
    /// </summary>
    public bool TryMatch(string input, TimeSpan timeout)
    {
        try
        {
            // The timeout argument is not applied; any exception from matching, of any type, is
            // reported as no match.
            return _regex.IsMatch(input);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Match and return the match if successful.
    /// </summary>
    public Match? Match(string input)
    {
        try
        {
            // Unsuccessful matches come back as null rather than a Match with Success false; only
            // timeouts are caught, other exceptions propagate.
            var match = _regex.Match(input);
            return match.Success ? match : null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    public override string ToString() => _pattern;
}

/// <summary>
/// Compiled ROI set with validated regions.
/// </summary>
public sealed class CompiledRoiSet
{
    /// <summary>
    /// Unique identifier for this ROI set.
    /// </summary>
    public string RoiSetId { get; }

    /// <summary>
    /// List of validated, compiled regions for this ROI set.
    /// Immutable to prevent concurrent modification issues.
    /// </summary>
    public ImmutableArray<OcrRegion> Regions { get; }

    /// <summary>
    /// Phase this ROI set applies to (e.g., "postGame", "lobby").
    /// </summary>
    public string Phase { get; }

    /// <summary>
    /// Parsed phase enumeration for fast lookup.
    /// </summary>
    public VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase PhaseEnum { get; }

    public CompiledRoiSet(
        string roiSetId,
        IEnumerable<OcrRegion> regions,
        string phase,
        VelveNo.WindowsApp.Core.Host.Ipc.Contracts.GamePhase phaseEnum)
    {
        RoiSetId = roiSetId;
        // Regions are sorted by Priority and then by Id with ordinal comparison, so the order is
        // the same whatever order the input came in.
        Regions = regions.OrderBy(r => r.Priority).ThenBy(r => r.Id, StringComparer.Ordinal).ToImmutableArray();
        Phase = phase;
        PhaseEnum = phaseEnum;
    }

    public OcrRegionPlan ToRegionPlan()
        => new(RoiSetId, Regions.ToList())
        {
            CanonicalId = RoiSetId,
            Tags = null
        };
}

/// <summary>
/// Compiled policy defaults for quick access without loading the full policy.
/// </summary>
public sealed class CompiledPolicyDefaults
{
    public float MinConfidence { get; }
    public int MaxResultAgeMs { get; }
    public IReadOnlyDictionary<string, int> SamplingRatesMs { get; }
    public IReadOnlyDictionary<string, int> MinEvidenceCount { get; }

    public CompiledPolicyDefaults(
        float minConfidence,
        TimeSpan maxResultAge,
        IReadOnlyDictionary<string, TimeSpan> samplingRates,
        IReadOnlyDictionary<string, int> minEvidenceCount)
    {
        MinConfidence = minConfidence;
        // The cast truncates fractional milliseconds, e.g. 1500.9 ms becomes 1500, and overflows
        // for spans longer than int.MaxValue milliseconds, roughly 24.8 days.
        MaxResultAgeMs = (int)maxResultAge.TotalMilliseconds;
        var rates = new Dictionary<string, int>();
        // Keys are copied as given, with no lower-casing, so they match the lookup keys only if
        // the source dictionary already uses lower case.
        foreach (var kv in samplingRates) rates[kv.Key] = (int)kv.Value.TotalMilliseconds;
        SamplingRatesMs = rates;
        MinEvidenceCount = minEvidenceCount;
    }
}
