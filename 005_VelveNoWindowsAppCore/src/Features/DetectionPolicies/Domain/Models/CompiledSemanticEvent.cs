using System.Collections.Immutable;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Immutable compiled semantic event ready for runtime evaluation.
/// Only contains semantic event logic (triggers, extractors, metadata).
/// Does NOT include phase detection. Phases are evaluated separately.
/// </summary>
public sealed class CompiledSemanticEvent
{
    /// <summary>
    /// Unique identifier for this semantic event (e.g., "round_surrender", "score_change").
    /// </summary>
    public string EventId { get; }

    /// <summary>
    /// Human-readable name for this semantic event.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Category of this semantic event (e.g., "round", "score", "round_state", "kill_feed", "objective").
    /// </summary>
    public string Category { get; }

    /// <summary>
    /// Priority for this semantic event. Higher value = higher precedence.
    /// </summary>
    public int Priority { get; }

    /// <summary>
    /// Compiled triggers for this semantic event.
    /// </summary>
    public ImmutableArray<CompiledEventTrigger> Triggers { get; }

    /// <summary>
    /// Extractors to pull structured values after match, keyed by lowercased output key.
    /// </summary>
    public ImmutableDictionary<string, CompiledDataExtraction> Extractors { get; }

    /// <summary>
    /// Extractors in policy declaration order, which is the order used during evaluation.
    /// </summary>
    public ImmutableArray<KeyValuePair<string, CompiledDataExtraction>> ExtractorsInPolicyOrder { get; }

    /// <summary>
    /// Minimum aggregate confidence (0-1) required for semantic event evaluation.
    /// Below this threshold, the semantic event is considered not evaluated.
    /// </summary>
    public float MinConfidence { get; }

    /// <summary>
    /// Whether this semantic event is marked for immediate emission.
    /// </summary>
    public bool Immediate { get; }

    /// <summary>
    /// Optional duration after an emission within which further emissions are suppressed.
    /// </summary>
    public TimeSpan? Ttl { get; }

    /// <summary>
    /// When true, this event is emitted at most once per phase.
    /// </summary>
    public bool OncePerPhase { get; }

    /// <summary>
    /// When true, re-emission is intended only when extracted semantic data changes.
    /// </summary>
    public bool EmitOnChange { get; }

    public CompiledSemanticEvent(
        string eventId,
        string name,
        string category,
        int priority,
        IEnumerable<CompiledEventTrigger> triggers,
        IEnumerable<KeyValuePair<string, CompiledDataExtraction>> extractors,
        float minConfidence,
        bool immediate,
        TimeSpan? ttl,
        bool oncePerPhase = false,
        bool emitOnChange = false)
    {
        // Ids and categories are lowercased once here, so cooldown, TTL and result lookups all see
        // one casing regardless of how the policy wrote them.
        EventId = eventId.ToLowerInvariant();
        Name = name;
        Category = category.ToLowerInvariant();
        Priority = priority;
        Triggers = triggers.ToImmutableArray();
        var orderedExtractors = new List<KeyValuePair<string, CompiledDataExtraction>>();
        // A null extractor sequence yields an event with no extractors rather than throwing.
        foreach (var (key, extractor) in extractors ?? Enumerable.Empty<KeyValuePair<string, CompiledDataExtraction>>())
        {
            var outputKey = key.ToLowerInvariant();
            // Keys differing only in case collapse to one entry: the later declaration replaces
            // the value but keeps the first one's position, e.g. "Score", "map", "score" gives
            // [score(third value), map].
            var existingIndex = orderedExtractors.FindIndex(p => p.Key == outputKey);
            if (existingIndex >= 0)
            {
                orderedExtractors[existingIndex] = new KeyValuePair<string, CompiledDataExtraction>(outputKey, extractor);
            }
            else
            {
                orderedExtractors.Add(new KeyValuePair<string, CompiledDataExtraction>(outputKey, extractor));
            }
        }

        ExtractorsInPolicyOrder = orderedExtractors.ToImmutableArray();
        // The dictionary is built from the deduplicated list, so it cannot hit a duplicate-key
        // failure and always agrees with the ordered array.
        Extractors = ImmutableDictionary.ToImmutableDictionary(
            orderedExtractors,
            static p => p.Key,
            static p => p.Value,
            StringComparer.Ordinal);
        // Out-of-range thresholds are clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        MinConfidence = Math.Clamp(minConfidence, 0f, 1f);
        Immediate = immediate;
        Ttl = ttl;
        OncePerPhase = oncePerPhase;
        EmitOnChange = emitOnChange;
    }

    /// <summary>
    /// Evaluates triggers against evidence context for this semantic event.
    /// Returns semantic event result if triggers match and confidence exceeds minimum.
    /// Phase detection is NOT included in this evaluation.
    /// </summary>
    public SemanticEventResult? Evaluate(
        string sessionId,
        IEvidenceContext evidence,
        ITriggerCooldownTracker cooldowns,
        IEventTtlCache ttlCache)
    {
        // Once-per-phase events use CanEmit with MaxValue instead of the Ttl.
        if (OncePerPhase)
        {
            // MaxValue means a recorded emission never expires through time alone, so a reset of
            // the cache per phase is what allows the next emission.
            if (!ttlCache.CanEmit(sessionId, EventId, evidence.Timestamp, TimeSpan.MaxValue))
                return null;
        }
        else if (Ttl.HasValue && !ttlCache.CanEmit(sessionId, EventId, evidence.Timestamp, Ttl.Value))
            return null;

        var bestConfidence = 0f;
        var bestTriggerIndex = -1;
        Dictionary<string, object>? bestEvidenceData = null;

        for (var i = 0; i < Triggers.Length; i++)
        {
            var trigger = Triggers[i];

            // A trigger still cooling down is skipped before its predicate runs, so it neither
            // scores nor records evidence this frame.
            if (!cooldowns.CanFire(sessionId, EventId, trigger.TriggerIndex, trigger.Cooldown, evidence.Timestamp))
                continue;

            // Check phase-specific trigger restrictions.
            if (!trigger.AppliesTo(evidence.CurrentPhase, evidence.CurrentRoiSet))
                continue;

            var (triggerConfidence, evidenceData) = trigger.Evaluate(evidence);
            
            // Strictly greater: on equal confidence the earliest trigger wins, and a trigger
            // scoring 0 is never picked.
            if (triggerConfidence > bestConfidence)
            {
                bestConfidence = triggerConfidence;
                bestTriggerIndex = i;
                bestEvidenceData = evidenceData;
            }
        }

        // Check confidence threshold
        if (bestConfidence < MinConfidence || bestTriggerIndex < 0)
            return null;

        // Record firing
        var bestTrigger = Triggers[bestTriggerIndex];
        // Cooldown is recorded before extraction, so the trigger stays on cooldown even if a
        // required extractor later rejects the event.
        cooldowns.RecordFiring(sessionId, EventId, bestTrigger.TriggerIndex, evidence.Timestamp);

        // Extract data using the predicate's evidence as base, then apply extractors
        var extractedData = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        
        // Copy evidence from predicate
        if (bestEvidenceData != null)
        {
            foreach (var kvp in bestEvidenceData)
            {
                extractedData[kvp.Key] = kvp.Value;
            }
        }

        // Apply extractors
        // Note: Trigger evidence is already included in extractedData from above (bestEvidenceData)
        foreach (var (outputKey, extractor) in ExtractorsInPolicyOrder)
        {
            // A fixed value bypasses sources, catalog and pattern, and overwrites any same-named
            // trigger evidence.
            if (extractor.FixedValue is not null)
            {
                extractedData[outputKey] = extractor.FixedValue;
                continue;
            }

            var isScoreExtraction = outputKey.Contains("score", StringComparison.OrdinalIgnoreCase);

            // Resolve through the primary source, or else the first alternative source that resolves.
            string? pickedValue = null;
            string? pickedSource = null;
            if (evidence.TryGetResolvedValue(extractor.Source, out var resolvedPrimary))
            {
                pickedValue = resolvedPrimary;
                pickedSource = extractor.Source;
            }
            else if (extractor.AlternativeSources.Length > 0)
            {
                foreach (var alt in extractor.AlternativeSources)
                {
                    if (evidence.TryGetResolvedValue(alt, out var resolvedAlt))
                    {
                        pickedValue = resolvedAlt;
                        pickedSource = alt;
                        break;
                    }
                }
            }

            // Catalog resolution. A resolved value must be an allowed catalog id; only when nothing
            // resolved is the fuzzy fallback tried against the raw input of each source.
            if (extractor.ResolvesThroughCatalog)
            {
                if (pickedValue is not null)
                {
                    if (!extractor.AllowsCatalogId(pickedValue))
                        pickedValue = string.Empty;
                }
                else
                {
                    // The primary source is tried first, then alternatives in declared order; the
                    // first fuzzy catalog hit wins.
                    foreach (var candidateSource in new[] { extractor.Source }.Concat(extractor.AlternativeSources))
                    {
                        var rawInput = RawInput(candidateSource, outputKey, isScoreExtraction, bestEvidenceData, evidence);
                        if (string.IsNullOrWhiteSpace(rawInput))
                            continue;
                        if (!evidence.TryResolveCatalogFuzzy(
                                rawInput,
                                extractor.CatalogRef,
                                extractor.CatalogThreshold,
                                out var canonical,
                                out _,
                                extractor.CatalogIds) || canonical is null)
                            continue;

                        pickedValue = canonical;
                        break;
                    }

                    if (pickedValue is null)
                        pickedValue = string.Empty;
                }
            }

            string? value;
            if (pickedValue is not null)
            {
                value = pickedValue;
            }
            else
            {
                // ROI evidence keys already carry the source qualifier; keep buckets separate.
                value = RawInput(extractor.Source, outputKey, isScoreExtraction, bestEvidenceData, evidence);

                if (extractor.Pattern is not null)
                {
                    // Alternatives are only consulted when a pattern exists; without one, the
                    // primary's raw text is used even if empty.
                    if (string.IsNullOrEmpty(value) || !extractor.PatternMatches(value))
                    {
                        foreach (var alternative in extractor.AlternativeSources)
                        {
                            var alternativeValue = RawInput(alternative, outputKey, isScoreExtraction, bestEvidenceData, evidence);
                            if (string.IsNullOrEmpty(alternativeValue))
                                continue;
                            if (!extractor.PatternMatches(alternativeValue))
                                continue;

                            value = alternativeValue;
                            break;
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(value))
            {
                // Returning here drops the whole event, although cooldown was already recorded
                // above.
                if (extractor.Required)
                    return null; // Required extraction failed

                if (extractor.Default is not null)
                    extractedData[outputKey] = extractor.Default;
                continue;
            }
            var (ok, extractedValue) = extractor.Extract(value);
            // A failed optional extraction is ignored; its key keeps any value copied from trigger
            // evidence.
            if (!ok && extractor.Required)
            {
                return null;
            }
            if (extractedValue is not null)
            {
                extractedData[outputKey] = extractedValue;
                // Also keep the raw variant value of the picked source under the variant output key,
                // so downstream stages can recover the form before catalog resolution.
                if (pickedSource is not null &&
                    evidence.TryGetResolvedValue(CompiledDataExtraction.VariantKey(pickedSource), out var preDedupRaw) &&
                    !string.IsNullOrEmpty(preDedupRaw))
                {
                    extractedData[CompiledDataExtraction.VariantOutputKey(outputKey)] = preDedupRaw;
                }
            }
        }

        // Emission is recorded only after every required extractor succeeded, so a dropped event
        // does not start the TTL window.
        if (Ttl.HasValue || OncePerPhase)
            ttlCache.RecordEmission(sessionId, EventId, evidence.Timestamp);

        return new SemanticEventResult(
            EventId,
            Name,
            Category,
            Priority,
            bestConfidence,
            bestTriggerIndex,
            extractedData,
            evidence.Timestamp,
            Immediate);
    }

    private static string? RawInput(
        string source,
        string outputKey,
        bool isScoreExtraction,
        Dictionary<string, object>? bestEvidenceData,
        IEvidenceContext evidence)
    {
        // Evidence captured by the winning trigger takes precedence over re-reading the context,
        // keeping the extracted value consistent with what matched.
        if (bestEvidenceData is not null &&
            bestEvidenceData.TryGetValue("evidence." + source, out var nestedRaw))
        {
            var raw = nestedRaw?.ToString();
            if (raw is not null)
                return raw;
        }

        // Recency-filtered join: extractors only see samples from the last two seconds.
        var filtered = evidence.GetEvidence(source)
            .Where(s => evidence.Timestamp - s.WallClockUtc <= TimeSpan.FromSeconds(2));
        var samples = filtered.Select(s => s.Value).ToList();
        // Multiple recent samples are space-joined, e.g. "12" and "7" give "12 7"; no samples
        // yield an empty string, not null.
        return string.Join(" ", samples);
    }
}
