/*
 * Turns a parsed detection policy into a compiled policy for one detection context, and returns
 * null when validation fails or any step throws. Compile first merges the policy defaults with
 * every rule whose match fits the context, in priority order. It then compiles each section from
 * that resolved copy. ROI sets pass through three ordered stages: referenced regions are merged
 * into the sets scanned in a trigger's phases, trigger evidence regions are pinned, and regions
 * read by state machine events are marked. The per-trigger set IDs from the merge stage, and one
 * shared language pattern expander, feed event trigger compilation.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VelveNo.Core.Domain.Constants;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Compiles JSON policy to executable configuration.
/// </summary>
public sealed class PolicyCompiler
{
    private readonly ILogger<PolicyCompiler> _logger;
    private readonly PolicyValidator _validator;

    public PolicyCompiler(ILogger<PolicyCompiler> logger, PolicyValidator validator)
    {
        _logger = logger;
        _validator = validator;
    }

    /// <summary>
    /// Compiles a detection policy for a detection context.
    /// Safe-fail: returns null if validation or compilation fails.
    /// </summary>
    public CompiledDetectionPolicy? Compile(
        DetectionPolicyJson policy,
        DetectionContext context,
        string? contentHash = null,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? languagePatterns = null)
    {
        // Failures in this block land in the catch below, so the caller gets null instead of an
        // exception. That includes the InvalidOperationExceptions for unknown ROI phases, unknown
        // roi_set references, duplicate event IDs and invalid state machines. Only a failure
        // inside a single semantic event is handled lower down, where it drops that event instead
        // of the whole policy.
        try
        {
            // Step 1: Validate schema
            var validation = _validator.Validate(policy);
            // A failed validation returns null early with only a warning; no rule is evaluated and
            // no section is compiled.
            if (!validation.IsValid)
            {
                _logger.LogWarning("Policy validation failed: {Reason}", validation.FailureReason);
                return null;
            }

            // Step 2: Language pattern expansion, only when language patterns are supplied.
            var expander = languagePatterns is { Count: > 0 }
                ? new LanguagePatternExpander(languagePatterns, policy, _logger)
                : LanguagePatternExpander.None;

            // Step 3: Resolve rules based on context (keywords, patterns, roi, etc.)
            var resolved = ResolveRules(policy, context);

            // Step 4: Compile each section
            var compiledKeywords = CompileKeywords(resolved.Keywords, policy.Guards);
            // Only pattern strings, Matches evidence values and extraction patterns go through the
            // expander; keywords are compiled as written apart from upper-casing.
            var compiledPatterns = CompilePatterns(resolved.Patterns, policy.Guards, expander);

            // Step 5a: Compile ROI sets and resolve cross-set triggers in a single pass
            var (compiledRoiSets, triggerRoiSetExtras) = ResolveCrossSetTriggers(
                policy.SemanticEvents, CompileRoiSets(resolved.RoiSets));

            // Step 5b: Pin the regions events and state machines read.
            compiledRoiSets = PinTriggerRegions(policy.SemanticEvents, compiledRoiSets);
            // Pinning and phase-change marking run after the merge, and each returns a rebuilt
            // dictionary. Regions merged into a host set are therefore flagged by the host set's
            // phase. Because marking starts from the pinned regions, one region can carry both
            // PinnedByTrigger and DrivesPhaseChange.
            compiledRoiSets = MarkPhaseChangeRegions(policy.SemanticEvents, policy.StateMachine, compiledRoiSets);

            // Step 6: Compile sampling rates and evidence counts
            var compiledSamplingRates = CompileSamplingRates(resolved.SamplingRatesMs);
            // Rule overrides cannot escape the guards here: sampling rates end up within
            // 100..30000 ms and evidence counts within 0..100.
            var compiledEvidenceCounts = CompileEvidenceCounts(resolved.MinEvidenceCount);

            // Step 7: Compile semantic events with extras already applied
            var compiledSemanticEvents = CompileSemanticEvents(
                policy.SemanticEvents, compiledKeywords, compiledPatterns, triggerRoiSetExtras, expander);

            // Step 8: Compile state machine if present
            var compiledStateMachine = CompileStateMachine(policy.StateMachine);

            // MaxResultAgeMs becomes a TimeSpan, so 1500 gives 1.5 seconds. MinMatchDurationMs
            // stays null when the policy leaves it out instead of becoming zero. The fallback
            // lobby type is normalized before it is stored.
            return new CompiledDetectionPolicy(
                policyVersion: policy.PolicyVersion,
                schemaVersion: policy.SchemaVersion,
                contentHash: contentHash,
                context: context,
                minConfidence: resolved.MinConfidence,
                maxResultAge: TimeSpan.FromMilliseconds(resolved.MaxResultAgeMs),
                keywords: compiledKeywords,
                patterns: compiledPatterns,
                roiSets: compiledRoiSets,
                samplingRates: compiledSamplingRates,
                minEvidenceCount: compiledEvidenceCounts,
                semanticEvents: compiledSemanticEvents,
                stateMachine: compiledStateMachine,
                guards: policy.Guards,
                fallbackLobbyType: AnalysisLobbyTypes.Normalize(policy.Defaults.FallbackLobbyType),
                minMatchDuration: policy.Defaults.MinMatchDurationMs is { } minMatch
                    ? TimeSpan.FromMilliseconds(minMatch)
                    : null);
        }
        catch (Exception ex)
        {
            // The exception is logged with its stack and swallowed; null is the only failure
            // signal Compile gives.
            _logger.LogError(ex, "Failed to compile policy");
            return null;
        }
    }

    #region Rule Resolution

    /// <summary>
    /// Resolves which keywords/patterns to use based on context.
    /// </summary>
    private ResolvedPolicy ResolveRules(DetectionPolicyJson policy, DetectionContext context)
    {
        // Each dictionary here is a new top-level copy, and every later merge builds another new
        // dictionary, so applying rules never alters the policy's own dictionaries. The lists and
        // ROI sets inside are shared references, not copies.
        var resolved = new ResolvedPolicy
        {
            MinConfidence = policy.Defaults.MinConfidence,
            MaxResultAgeMs = policy.Defaults.MaxResultAgeMs,
            Keywords = ConvertKeywordSets(policy.Keywords),
            Patterns = ConvertPatternSets(policy.Patterns),
            RoiSets = CloneDictionary(policy.RoiSets),
            SamplingRatesMs = CloneDictionary(policy.Defaults.SamplingRatesMs),
            MinEvidenceCount = CloneDictionary(policy.Defaults.MinEvidenceCount)
        };

        // Apply matching rules in priority order
        if (policy.Rules is not null && policy.Rules.Count > 0)
        {
            // Rules sort ascending by Priority, so a higher number is applied later and wins on
            // conflicting keys. OrderBy is stable, so equal priorities apply in declaration order.
            // For example, rule A (priority 1) sets MinConfidence 0.6 and rule B (priority 5) sets
            // 0.8; both match, and the result is 0.8.
            var matchingRules = policy.Rules
                .Where(r => context.Matches(r.Match))
                .OrderBy(r => r.Priority)
                .ToList();

            foreach (var rule in matchingRules)
            {
                // All overrides mutate the same resolved object one rule after another, so each
                // rule merges on top of the result of the rules before it.
                ApplyOverrides(resolved, rule.Apply);
            }
        }

        return resolved;
    }

    /// <summary>
    /// Applies override values to resolved configuration.
    /// </summary>
    private void ApplyOverrides(ResolvedPolicy resolved, PolicyOverrides overrides)
    {
        // A rule can override MinConfidence, sampling rates, evidence counts, keywords, patterns
        // and ROI sets. MaxResultAgeMs always keeps the policy default.
        if (overrides.MinConfidence.HasValue)
        {
            resolved.MinConfidence = overrides.MinConfidence.Value;
        }

        // Per-phase rates merge key by key, so a rule that names one phase leaves every other
        // phase at its current value.
        if (overrides.SamplingRatesMs is not null)
        {
            resolved.SamplingRatesMs = MergeDictionaries(
                resolved.SamplingRatesMs, overrides.SamplingRatesMs, MergeMode.Append);
        }

        if (overrides.MinEvidenceCount is not null)
        {
            resolved.MinEvidenceCount = MergeDictionaries(
                resolved.MinEvidenceCount, overrides.MinEvidenceCount, MergeMode.Append);
        }

        // The merge works per category, not per keyword. With defaults {weapons: [a, b]} and a
        // rule giving {weapons: [c]}, the result is weapons: [c], and other categories stay as
        // they were.
        if (overrides.Keywords is not null)
        {
            var converted = ConvertKeywordSets(overrides.Keywords);
            if (converted is not null)
            {
                resolved.Keywords = MergeDictionaries(resolved.Keywords, converted, MergeMode.Append);
            }
        }

        // Pattern overrides behave like keyword overrides: a category named by the rule replaces
        // that category's whole pattern list.
        if (overrides.Patterns is not null)
        {
            var converted = ConvertPatternSets(overrides.Patterns);
            if (converted is not null)
            {
                resolved.Patterns = MergeDictionaries(resolved.Patterns, converted, MergeMode.Append);
            }
        }

        // ROI sets are keyed by phase, so a rule that supplies a set for a phase swaps in that
        // entire set, regions included, instead of adding regions to the existing one.
        if (overrides.RoiSets is not null)
        {
            resolved.RoiSets = MergeDictionaries(resolved.RoiSets, overrides.RoiSets, MergeMode.Append);
        }
    }

    #endregion

    #region Compilation Methods

    /// <summary>
    /// Compiles keyword sets with guard limits.
    /// </summary>
    private IReadOnlyDictionary<string, HashSet<string>> CompileKeywords(
        Dictionary<string, List<string>>? keywords, PolicyGuards guards)
    {
        // Category lookup ignores case, but values are stored upper-cased in an ordinal set. A
        // lookup of a keyword therefore matches only when the probe is upper-cased the same way.
        var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        if (keywords is null) return result;

        foreach (var (category, values) in keywords)
        {
            // Blanks are dropped before the cap, and the cap counts entries before duplicates
            // collapse. With MaxKeywordsPerCategory 3 and ["a", "", "A", "b"], the take is a, A,
            // b, and the set holds {A, B}, which has two entries.
            var hashSet = new HashSet<string>(
                values
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .Take(guards.MaxKeywordsPerCategory)
                    .Select(k => k.ToUpperInvariant()),
                StringComparer.Ordinal);

            // A category that ends up empty is left out, so a lookup for it misses instead of
            // finding an empty set.
            if (hashSet.Count > 0)
            {
                result[category] = hashSet;
            }
        }

        return result;
    }

    /// <summary>
    /// Compiles regex patterns with guard limits and safety checks.
    /// </summary>
    private IReadOnlyDictionary<string, CompiledPattern[]> CompilePatterns(
        Dictionary<string, List<string>>? patterns, PolicyGuards guards,
        LanguagePatternExpander expander)
    {
        // Category lookup ignores case, like the keyword map. Each category maps to its compiled
        // patterns in expansion order.
        var result = new Dictionary<string, CompiledPattern[]>(StringComparer.OrdinalIgnoreCase);

        if (patterns is null) return result;

        foreach (var (category, patternStrings) in patterns)
        {
            var compiled = new List<CompiledPattern>();

            // Each pattern is expanded and the category's alternates are added;
            // the cap applies to the expanded count.
            var expanded = patternStrings.Select(p => expander.Expand(p) ?? p)
                .Concat(expander.SetAlternates(category));
            // The cap is applied before the skip checks below, so skipped or invalid entries still
            // use up slots. With MaxRegexes 2 and ["", "a+", "b+"], only "a+" is compiled. A null
            // expansion keeps the original string. Alternates come after every declared pattern,
            // so they are the first to be cut.
            foreach (var patternStr in expanded.Take(guards.MaxRegexes))
            {
                if (string.IsNullOrWhiteSpace(patternStr)) continue;
                // Over-long patterns are skipped, not truncated, and the length is measured after
                // language expansion.
                if (patternStr.Length > guards.MaxRegexLength) continue;
                // Only a literal .* at the very start or end is refused; other wildcards, such as
                // .+ or an inner .*, pass these checks.
                if (!guards.RegexAllowLeadingWildcard && patternStr.StartsWith(".*")) continue;
                if (!guards.RegexAllowTrailingWildcard && patternStr.EndsWith(".*")) continue;

                try
                {
                    // CultureInvariant with IgnoreCase keeps case folding independent of the
                    // current thread culture.
                    var regexOptions = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
                    // An ArgumentException raised while building the pattern drops only this entry
                    // with a warning; any other exception escapes to Compile's catch and fails the
                    // whole policy.
                    compiled.Add(new CompiledPattern(patternStr, regexOptions));
                }
                catch (ArgumentException ex)
                {
                    _logger.LogWarning(
                        "Failed to compile pattern '{Pattern}': {Error}",
                        patternStr, ex.Message);
                }
            }

            if (compiled.Count > 0)
            {
                result[category] = compiled.ToArray();
            }
        }

        return result;
    }

    /// <summary>
    /// Compiles ROI sets.
    /// </summary>
    private IReadOnlyDictionary<string, CompiledRoiSet> CompileRoiSets(
        Dictionary<string, RoiSet>? roiSets)
    {
        // The result is keyed by lowercased phase text and ignores case on lookup; an empty or
        // missing section gives an empty map.
        var result = new Dictionary<string, CompiledRoiSet>(StringComparer.OrdinalIgnoreCase);

        if (roiSets is null) return result;

        foreach (var (phase, set) in roiSets)
        {
            // One unknown phase key fails the whole policy: the throw reaches Compile's catch,
            // which returns null.
            if (!PolicyPhaseMapper.TryParse(phase, out var phaseEnum))
            {
                _logger.LogError("Unknown phase '{Phase}' in ROI set '{RoiSetId}'", phase, set.RoiSetId);
                throw new InvalidOperationException(
                    $"Unknown phase '{phase}' in ROI set '{set.RoiSetId}'. " +
                    "Valid phases: match_starting, in_match, match_ending, in_lobby, in_menus, not_in_game");
            }

            // Every region goes through ClampRegion, which clamps coordinates to 0..1 and builds
            // the OcrRegion with its read conditions.
            var regions = set.Regions.Select(r => ClampRegion(r));

            // Unlike sampling-rate keys, the key is the phase text as written, only lowercased,
            // not the parsed enum name. Two phase keys that differ only in case collapse, and the
            // later one replaces the earlier.
            result[phase.ToLowerInvariant()] = new CompiledRoiSet(
                set.RoiSetId,
                regions,
                phase,
                phaseEnum);
        }

        return result;
    }

    /// <summary>
    /// Compiles sampling rates.
    /// </summary>
    private IReadOnlyDictionary<string, TimeSpan> CompileSamplingRates(
        Dictionary<string, int>? rates)
    {
        var result = new Dictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);

        if (rates is null) return result;

        // Out-of-range values are clamped, not rejected: 50 ms becomes 100 ms, and 45000 ms
        // becomes 30000 ms.
        foreach (var (phase, ms) in rates)
        {
            // Guards still apply
            var clampedMs = Math.Clamp(ms, 100, 30000);

            // Keys that parse as a phase are normalized to the lowercase GamePhase
            // name; any other key is lowercased as-is.
            var key = PolicyPhaseMapper.TryParse(phase, out var phaseEnum)
                ? phaseEnum.ToString().ToLowerInvariant()
                : phase.ToLowerInvariant();

            // An entry spelled like its normalized key always wins; an entry with
            // another spelling is ignored once that key is already set.
            var isCanonicalCasing = string.Equals(phase.Trim(), key, StringComparison.OrdinalIgnoreCase);
            // Among several non-canonical spellings of the same phase, the first one read is kept.
            // A key that does not parse as a phase and has no surrounding spaces is compared with
            // its own lowercase form, so it counts as canonical, and a later case variant
            // overwrites an earlier one.
            if (result.ContainsKey(key) && !isCanonicalCasing)
            {
                _logger.LogWarning(
                    "Sampling rate for '{Phase}' ignored: '{Key}' is also set and wins",
                    phase, key);
                continue;
            }

            // Each stored rate keeps only the clamped value; the original milliseconds are not
            // kept.
            result[key] = TimeSpan.FromMilliseconds(clampedMs);
        }

        return result;
    }

    /// <summary>
    /// Compiles evidence counts.
    /// </summary>
    private IReadOnlyDictionary<string, int> CompileEvidenceCounts(
        Dictionary<string, int>? counts)
    {
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        if (counts is null) return result;

        foreach (var (evidenceType, count) in counts)
        {
            // Counts are clamped to 0..100, so 150 becomes 100 and -1 becomes 0. Keys are
            // lowercased, and keys differing only in case keep the last value read.
            result[evidenceType.ToLowerInvariant()] = Math.Clamp(count, 0, 100);
        }

        return result;
    }

    #endregion

    #region Cross-Set Trigger Resolution

    /// <summary>
    /// Single pass over all semantic events that:
    /// 1. Validates the reference-first contract
    /// 2. Auto-extends ROI sets to cover explicitly referenced sets
    /// 3. Produces per-trigger extra roi_set IDs consumed by later compilation
    /// </summary>
    private (
        IReadOnlyDictionary<string, CompiledRoiSet> CompiledRoiSets,
        Dictionary<(string EventId, int TriggerIndex), List<string>> TriggerExtras
    ) ResolveCrossSetTriggers(
        List<SemanticEventDefinition>? events,
        IReadOnlyDictionary<string, CompiledRoiSet> compiledRoiSets)
    {
        // Maps (event ID, trigger index) to the host set IDs a trigger gained. Trigger compilation
        // appends these to the trigger's own roi_sets.
        var extras = new Dictionary<(string, int), List<string>>();

        // With no events or no ROI sets there is nothing to merge: the sets come back untouched
        // and the extras map stays empty.
        if (events is null || events.Count == 0 || compiledRoiSets.Count == 0)
        {
            return (compiledRoiSets, extras);
        }

        // Mutable copy so we can merge regions across sets
        var mutable = new Dictionary<string, CompiledRoiSet>(compiledRoiSets, StringComparer.OrdinalIgnoreCase);

        // Build set-id -> compiled set lookup once
        var setsById = mutable.Values
            .GroupBy(s => s.RoiSetId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Triggers are processed in event order. Merges made for an earlier trigger show up in
        // mutable for later ones, but referenced regions are always read from setsById, which was
        // built before any merge. When two phases share one set ID, setsById keeps the first set
        // read.
        foreach (var eventDef in events)
        {
            for (var idx = 0; idx < eventDef.Triggers.Count; idx++)
            {
                var trigger = eventDef.Triggers[idx];
                // A trigger without roi_sets references is never merged and never gets extras.
                if (trigger.RoiSets is null || trigger.RoiSets.Count == 0) continue;

                var unknownRefs = trigger.RoiSets
                    .Where(id => !setsById.ContainsKey(id))
                    .ToList();
                // An unknown reference throws here, which ends the compile and makes Compile
                // return null.
                if (unknownRefs.Count > 0)
                {
                    // Reference-first: a trigger referencing a set that no declared
                    // ROI set carries could never fire, so the compile fails.
                    throw new InvalidOperationException(
                        $"Trigger {idx} of event '{eventDef.EventId}' references roi_sets " +
                        $"[{string.Join(", ", unknownRefs)}] that no declared ROI set carries as " +
                        $"set_id (declared: {string.Join(", ", setsById.Keys)})");
                }

                var normalizedEventPhases = trigger.Phases is { Count: > 0 } triggerPhases
                    ? triggerPhases.Select(p => p.ToLowerInvariant()).Distinct().ToList()
                    : null;
                // A trigger that names no phases is skipped, because there is no phase to merge
                // into.
                if (normalizedEventPhases is null) continue;

                 // Trigger phases are only lowercased, not parsed, so they reach a host set only
                 // when spelled like that set's key; "In_Match" finds the set stored under
                 // "in_match". Phases with no ROI set are dropped, and a trigger left with none is
                 // skipped.
                 var declaredPhases = normalizedEventPhases.Where(mutable.ContainsKey).ToList();
                 if (declaredPhases.Count == 0) continue;

                // Regions this trigger and its event's extractions read. Null means
                // the evidence names no text region: merging is then unconstrained.
                var readSets = RegionsReadBy(trigger, eventDef);

                // Each declared phase's current set supplies its set ID; several phases can share
                // one host ID.
                var hostSetIds = declaredPhases.Select(p => mutable[p].RoiSetId).ToHashSet(StringComparer.OrdinalIgnoreCase);

                // If any referenced set is already the host for one of the trigger's phases,
                // nothing is merged and no extras are recorded for the trigger.
                var matchedReferenced = false;
                foreach (var refId in trigger.RoiSets)
                {
                    var refSet = setsById[refId];
                    if (hostSetIds.Contains(refSet.RoiSetId))
                    {
                        matchedReferenced = true;
                        break;
                    }
                }
                if (matchedReferenced) continue;

                // Regions are limited to those the event reads, then deduplicated by ID with the
                // first occurrence kept. Suppose the referenced set "scoreboard" holds {score,
                // timer} and the event reads only score. Then refRegions is [score].
                var refRegions = trigger.RoiSets
                    .SelectMany(id => setsById[id].Regions)
                    .Where(r => readSets is null || readSets.Contains(r.Id))
                    .GroupBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                // An empty read set filters out every region, so a trigger whose evidence and
                // extractions name no text region merges nothing.
                if (refRegions.Count == 0) continue;

                // Regions whose ID already exists in the host set are not merged, so the host's
                // own definition of that region is kept.
                foreach (var phase in declaredPhases)
                {
                    var hostSet = mutable[phase];
                    var existingIds = hostSet.Regions.Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var toMerge = refRegions.Where(r => !existingIds.Contains(r.Id)).ToList();
                    if (toMerge.Count == 0) continue;

                    // The merged set keeps the host's ID and phase. Only its region list grows,
                    // with the merged regions appended after the host's own.
                    mutable[phase] = new CompiledRoiSet(
                        hostSet.RoiSetId,
                        hostSet.Regions.Concat(toMerge),
                        hostSet.Phase,
                        hostSet.PhaseEnum);

                    // Logged per merge so there is a record of which set acquired extra regions.
                    _logger.LogInformation(
                        "Trigger {Index} of '{EventId}' references roi_sets [{Refs}] never scanned in phase '{Phase}'; merged {Count} region(s) into its '{HostSet}' plan so the trigger can fire",
                        idx, eventDef.EventId, string.Join(",", trigger.RoiSets), phase, toMerge.Count, hostSet.RoiSetId);
                }

                // Extras are recorded even when every host already held the regions. Suppose a
                // match_ending trigger references "scoreboard" and the match_ending host is
                // "end_screen". Then extras[(event, 0)] becomes [end_screen], and the trigger's
                // roi_sets later become [scoreboard, end_screen].
                extras[(eventDef.EventId, idx)] = hostSetIds.ToList();
            }
        }

        return (mutable, extras);
    }

    /// <summary>
    /// Names every region this event reads: the trigger evidence's `text.` source (else
    /// the evidence region) and the `text.` sources of the event's extractions. Null when
    /// any evidence names no region - such a trigger keeps unconstrained matching.
    /// </summary>
    private static HashSet<string>? RegionsReadBy(EventTrigger trigger, SemanticEventDefinition eventDef)
    {
        // Region names compare case-insensitively, matching the region ID comparison in the merge.
        var sets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The trigger's evidence.
        foreach (var evidence in trigger.Evidence)
        {
            // A text source takes precedence over the evidence's Region field; when neither is
            // set, the method returns null at once.
            var readSet = TextSourceRegion(evidence.Source) ?? evidence.Region;
            if (string.IsNullOrWhiteSpace(readSet)) return null;
            sets.Add(readSet);
        }

        // The extractions; a source that is not `text.` names no region.
        foreach (var extraction in (eventDef.Extract?.Values ?? Enumerable.Empty<DataExtraction>()))
        {
            // The primary source is read before the alternatives. Sources without the text.
            // prefix, such as keyword or entity sources, add nothing.
            foreach (var source in (extraction.AlternativeSources ?? new List<string>()).Prepend(extraction.Source))
            {
                var readSet = TextSourceRegion(source);
                if (readSet is not null) sets.Add(readSet);
            }
        }

        // With no evidence and no text-sourced extraction, this is an empty set, not null, and the
        // caller then merges nothing.
        return sets;
    }

    /// <summary>
    /// The part after `text.` of a text source, or null for any other source.
    /// </summary>
    private static string? TextSourceRegion(string? source)
    {
        // At least one character must follow the prefix: "text." alone gives null. Because the
        // prefix test ignores case, "TEXT.score" gives "score".
        if (source is null || source.Length <= 5 || !source.StartsWith("text.", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return source.Substring(5);
    }

    /// <summary>
    /// Pins, in every set, the regions named by the evidence of triggers active in that
    /// set's phase, so the planner budget can never drop them to make room for a peer.
    /// </summary>
    private static IReadOnlyDictionary<string, CompiledRoiSet> PinTriggerRegions(
        List<SemanticEventDefinition>? events, IReadOnlyDictionary<string, CompiledRoiSet> roiSets)
    {
        // With no events or no sets there is nothing to pin, and the input dictionary itself is
        // returned.
        if (events is null || events.Count == 0 || roiSets.Count == 0) return roiSets;

        var result = new Dictionary<string, CompiledRoiSet>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, set) in roiSets)
        {
            // Each set collects pin targets from every event, so one event can pin regions in
            // several sets.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var evt in events)
            {
                // Events that only capture map/mode pin nothing.
                if (CapturesOnlyMapOrMode(evt)) continue;

                // Unlike the merge pass, ActiveIn parses phase names, so any spelling that
                // PolicyPhaseMapper accepts counts. A trigger with no phases pins in every set.
                foreach (var trigger in evt.Triggers.Where(t => ActiveIn(t, set.PhaseEnum)))
                {
                    foreach (var ev in trigger.Evidence)
                    {
                        var readSet = TextSourceRegion(ev.Source) ?? ev.Region;
                        // Names that are not regions of this set are collected but change nothing,
                        // since only this set's own regions are rewritten.
                        if (readSet is not null && readSet.Length > 0) ids.Add(readSet);
                    }
                }
            }

            // A set with nothing to pin is passed through as the same object. Otherwise each
            // matching region is copied with the flag set, and its other values are left as they
            // were.
            result[key] = ids.Count == 0 ? set : new CompiledRoiSet(
                set.RoiSetId,
                set.Regions.Select(r => ids.Contains(r.Id) ? r with { PinnedByTrigger = true } : r),
                set.Phase,
                set.PhaseEnum);
        }
        return result;
    }

    /// <summary>
    /// Marks, in every set, the regions named by the evidence of events that drive a
    /// state machine transition, for triggers active in that set's phase, so the planner
    /// budget can never drop them. Peer of PinTriggerRegions.
    /// </summary>
    private static IReadOnlyDictionary<string, CompiledRoiSet> MarkPhaseChangeRegions(
        List<SemanticEventDefinition>? events, StateMachineDefinition? stateMachine,
        IReadOnlyDictionary<string, CompiledRoiSet> roiSets)
    {
        // Without a state machine no event drives a transition, so the sets are returned as they
        // came in.
        if (events is null || events.Count == 0 || stateMachine is null || roiSets.Count == 0) return roiSets;

        // Events named by any state transition or global transition.
        var transitionEvents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Targets are not considered here; only the event names of state transitions and global
        // transitions are collected.
        foreach (var t in stateMachine.States.Values.SelectMany(s => s.Transitions ?? Enumerable.Empty<StateTransition>())
            .Concat(stateMachine.GlobalTransitions ?? Enumerable.Empty<StateTransition>()))
        {
            // Transition event names are trimmed, but event IDs are compared as written, ignoring
            // case only. " round_end " therefore matches an event "Round_End", but an event ID
            // with its own spaces does not match.
            if (!string.IsNullOrWhiteSpace(t.Event)) transitionEvents.Add(t.Event.Trim());
        }
        if (transitionEvents.Count == 0) return roiSets;

        var result = new Dictionary<string, CompiledRoiSet>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, set) in roiSets)
        {
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Unlike pinning, events that capture only map or mode are not skipped here; any event
            // named by a transition counts.
            foreach (var evt in events.Where(e => transitionEvents.Contains(e.EventId)))
            {
                foreach (var trigger in evt.Triggers.Where(t => ActiveIn(t, set.PhaseEnum)))
                {
                    foreach (var ev in trigger.Evidence)
                    {
                        var readSet = TextSourceRegion(ev.Source) ?? ev.Region;
                        if (readSet is not null && readSet.Length > 0) ids.Add(readSet);
                    }
                }
            }

            // Regions keep any PinnedByTrigger flag from the previous stage because the copy
            // starts from the pinned region.
            result[key] = ids.Count == 0 ? set : new CompiledRoiSet(
                set.RoiSetId,
                set.Regions.Select(r => ids.Contains(r.Id) ? r with { DrivesPhaseChange = true } : r),
                set.Phase,
                set.PhaseEnum);
        }
        return result;
    }

    /// <summary>
    /// True when the event extracts only fallback-able keys (map/mode) from UI text.
    /// </summary>
    private static bool CapturesOnlyMapOrMode(SemanticEventDefinition eventDef)
    {
        // Extract {map, mode} gives true, {map, score} gives false, and no extractions at all
        // gives false.
        var extracts = eventDef.Extract;
        return extracts is { Count: > 0 } && extracts.Keys.All(k =>
            k.Equals("map", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("mode", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when the trigger is active in the given phase. Triggers with no phases field are active everywhere.
    /// </summary>
    private static bool ActiveIn(EventTrigger trigger, GamePhase phase) =>
        trigger.Phases is null ||
        trigger.Phases.Any(p => PolicyPhaseMapper.TryParse(p, out var tp) && tp == phase);

    /// <summary>
    /// Compiles semantic events with delegate evaluation.
    /// </summary>
    private List<CompiledSemanticEvent>? CompileSemanticEvents(
        List<SemanticEventDefinition>? events,
        IReadOnlyDictionary<string, HashSet<string>> compiledKeywords,
        IReadOnlyDictionary<string, CompiledPattern[]> compiledPatterns,
        Dictionary<(string EventId, int TriggerIndex), List<string>>? triggerRoiSetExtras = null,
        LanguagePatternExpander? expander = null)
    {
        // Callers may omit the expander; the None expander then keeps the Expand calls below
        // uniform.
        expander ??= LanguagePatternExpander.None;

        // With no events the result is null, not an empty list, so the compiled policy can tell
        // "no events" apart from "all events failed".
        if (events is null || events.Count == 0)
        {
            return null;
        }

        var result = new List<CompiledSemanticEvent>(events.Count);

        // Detect duplicate event IDs (case-insensitive)
        var duplicateIds = events
            .GroupBy(e => e.EventId.ToLowerInvariant())
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        // IDs differing only in case, such as "Kill" and "kill", count as duplicates. The throw
        // fails the whole compile instead of dropping one event.
        if (duplicateIds.Any())
        {
            throw new InvalidOperationException(
                $"Duplicate event IDs found: {string.Join(", ", duplicateIds)}. Each event must have a unique ID.");
        }

        foreach (var eventDef in events)
        {
            // A failure while compiling one event drops just that event, with a warning; the
            // remaining events still compile.
            try
            {
                // Extras are found by the exact event ID and the trigger's position in the list,
                // the same key the merge pass stored.
                var compiledTriggers = eventDef.Triggers
                    .Select((t, idx) => CompileEventTrigger(
                        t, idx, eventDef.EventId,
                        compiledKeywords, compiledPatterns,
                        triggerRoiSetExtras?.TryGetValue((eventDef.EventId, idx), out var extra) == true ? extra : null,
                        expander))
                    .ToList();

                var compiledExtractions = eventDef.Extract is not null
                    ? CompileDataExtractions(eventDef.Extract, expander)
                    : null;

                // An event without its own MinConfidence uses 0.75. TtlMs stays null when absent
                // instead of becoming a zero TTL.
                var compiledEvent = new CompiledSemanticEvent(
                    eventId: eventDef.EventId,
                    name: eventDef.Name,
                    category: eventDef.Category,
                    priority: eventDef.Priority,
                    triggers: compiledTriggers,
                    extractors: compiledExtractions,
                    minConfidence: eventDef.MinConfidence ?? 0.75f,
                    immediate: eventDef.Immediate,
                    ttl: eventDef.TtlMs.HasValue ? TimeSpan.FromMilliseconds(eventDef.TtlMs.Value) : null,
                    oncePerPhase: eventDef.OncePerPhase,
                    emitOnChange: eventDef.EmitOnChange
                );

                result.Add(compiledEvent);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to compile semantic event '{EventId}': {Error}", eventDef.EventId, ex.Message);
            }
        }

        return result;
    }

    /// <summary>
    /// Compiles an event trigger.
    /// </summary>
    private CompiledEventTrigger CompileEventTrigger(
        EventTrigger trigger,
        int triggerIndex,
        string eventId,
        IReadOnlyDictionary<string, HashSet<string>> compiledKeywords,
        IReadOnlyDictionary<string, CompiledPattern[]> compiledPatterns,
        List<string>? extraRoiSets = null,
        LanguagePatternExpander? expander = null)
    {
        // A trigger without a Boost gets 1, which leaves confidence unscaled if Boost is applied
        // as a factor.
        var rulePredicate = CompileEvidencePredicate(trigger, eventId, triggerIndex, compiledKeywords, compiledPatterns, expander ?? LanguagePatternExpander.None);
        var boost = trigger.Boost ?? 1f;

        // With no extras, the trigger's own roi_sets list is used as is, possibly null. Otherwise
        // declared and extra IDs are joined and deduplicated ignoring case, keeping first
        // occurrences. For example, ["scoreboard"] plus ["end_screen", "Scoreboard"] gives
        // ["scoreboard", "end_screen"].
        var effectiveRoiSets = extraRoiSets is null ? trigger.RoiSets
            : (trigger.RoiSets ?? new List<string>()).Concat(extraRoiSets).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Parseable phases become their lowercased enum name; unparseable ones are kept as
        // written. Duplicates are removed ignoring case, and a null list stays null.
        var normalizedPhases = trigger.Phases
            ?.Select(p => PolicyPhaseMapper.TryParse(p, out var tp) ? tp.ToString().ToLowerInvariant() : p)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Cooldown and time window are whole milliseconds converted to TimeSpan, so 0 means no
        // cooldown and no window.
        return new CompiledEventTrigger(
            type: trigger.Type,
            triggerIndex: triggerIndex,
            predicate: rulePredicate,
            roiSets: effectiveRoiSets,
            phases: normalizedPhases,
            cooldown: TimeSpan.FromMilliseconds(trigger.CooldownMs),
            sameFrame: trigger.SameFrame,
            timeWindow: TimeSpan.FromMilliseconds(trigger.TimeWindowMs),
            boost: boost);
    }

    /// <summary>
    /// Compiles a trigger's evidence into a predicate: a composite trigger with several
    /// requirements combines them with its evidence logic, a single requirement stands
    /// alone, and any other set of requirements must all hold.
    /// </summary>
    private IEvidencePredicate CompileEvidencePredicate(
        EventTrigger trigger,
        string eventId,
        int triggerIndex,
        IReadOnlyDictionary<string, HashSet<string>> compiledKeywords,
        IReadOnlyDictionary<string, CompiledPattern[]> compiledPatterns,
        LanguagePatternExpander expander)
    {
        // Gives each evidence item a stable key per event, trigger and position. For event
        // "Round_End", trigger 0, evidence 1, the key is "round_end#0#1".
        string RecencyKey(int evidenceIndex) => $"{eventId.ToLowerInvariant()}#{triggerIndex}#{evidenceIndex}";

        // Only composite triggers with two or more evidence items honor EvidenceLogic; every other
        // trigger with several items always requires them all.
        if (trigger.Type == TriggerType.Composite && trigger.Evidence.Count > 1)
        {
            var predicates = trigger.Evidence
                .Select((e, i) => CompileEvidenceRequirement(e, trigger.Type, RecencyKey(i), expander))
                .Select(req => new EvidenceRequirementPredicate(req))
                .Cast<IEvidencePredicate>()
                .ToList();

            if (trigger.EvidenceLogic == EvidenceLogic.Or)
            {
                return new OrPredicate(predicates);
            }

            return new AndPredicate(predicates);
        }

        // A lone requirement is used directly instead of being wrapped in a one-item AND.
        if (trigger.Evidence.Count == 1)
        {
            return new EvidenceRequirementPredicate(
                CompileEvidenceRequirement(trigger.Evidence[0], trigger.Type, RecencyKey(0), expander));
        }

        // Non-composite triggers with several items, and triggers with no evidence at all, end up
        // here as an AND over their requirements.
        return new AndPredicate(trigger.Evidence
            .Select((e, i) => CompileEvidenceRequirement(e, trigger.Type, RecencyKey(i), expander))
            .Select(req => new EvidenceRequirementPredicate(req))
            .Cast<IEvidencePredicate>()
            .ToList());
    }

    /// <summary>
    /// Compiles a single evidence requirement, prefixing its source by trigger type.
    /// </summary>
    private CompiledEvidenceRequirement CompileEvidenceRequirement(
        EvidenceRequirement requirement,
        TriggerType triggerType,
        string recencyKey,
        LanguagePatternExpander expander)
    {
        // The source is rewritten by trigger type. Keyword "weapons" becomes "keywords.weapons",
        // but "text.kill_feed" is kept. Pattern sources gain "patterns." unless they already start
        // with "patterns." or "pattern.". Entity sources always gain "entity.". Other trigger
        // types keep the source unchanged.
        var op = requirement.Operator;
        var source = requirement.Source;

        if (triggerType == TriggerType.Keyword)
        {
            if (!source.StartsWith("text.", StringComparison.OrdinalIgnoreCase))
            {
                source = "keywords." + source;
            }
        }
        else if (triggerType == TriggerType.Pattern)
        {
            if (!source.StartsWith("patterns.", StringComparison.OrdinalIgnoreCase) &&
                !source.StartsWith("pattern.", StringComparison.OrdinalIgnoreCase))
            {
                source = "patterns." + source;
            }
        }
        else if (triggerType == TriggerType.Entity)
        {
            source = "entity." + source;
        }

        // The warning does not stop compilation; the requirement is still built with the entity
        // source and the chosen operator.
        if (source.StartsWith("entity.", StringComparison.OrdinalIgnoreCase) &&
            op != EvidenceOperator.Exists && op != EvidenceOperator.Absent)
        {
            _logger.LogWarning(
                "Evidence source '{Source}' uses entity.* namespace with operator '{Operator}'. Entity values come from extraction phase, not raw detection. Consider using the original detection source (e.g., text.*, pattern.*) for fuzzy matching.",
                source, op);
        }

        // Only a Matches operator has its value expanded, because only it treats the value as a
        // pattern; every other operator keeps the value as written.
        return new CompiledEvidenceRequirement(
            source,
            op == EvidenceOperator.Matches ? expander.Expand(requirement.Value) : requirement.Value,
            op,
            requirement.Required,
            requirement.Weight,
            requirement.Region,
            requirement.FuzzyThreshold,
            requirement.ValueRef,
            requirement.SeenWithinMs is { } seenWithin ? TimeSpan.FromMilliseconds(seenWithin) : null,
            recencyKey,
            requirement.Negate);
    }

    /// <summary>
    /// Compiles data extractions.
    /// </summary>
    private List<KeyValuePair<string, CompiledDataExtraction>> CompileDataExtractions(
        Dictionary<string, DataExtraction> extractions,
        LanguagePatternExpander? expander = null)
    {
        expander ??= LanguagePatternExpander.None;

        // The result is a list of pairs in the order the dictionary enumerates its entries, not a
        // dictionary.
        var result = new List<KeyValuePair<string, CompiledDataExtraction>>(extractions.Count);

        foreach (var (key, extraction) in extractions)
        {
            // `value_map` and `map_values` are two names for one input; `value_map` wins
            // and a declaration of both is logged.
            var valueMap = extraction.ValueMap ?? extraction.MapValues;
            // The warning only records the conflict; the choice has already been made on the line
            // above.
            if (extraction.ValueMap != null && extraction.MapValues != null)
            {
                _logger.LogWarning(
                    "Extraction '{OutputKey}' declares both value_map and map_values; using value_map",
                    key);
            }

            // The catalog reference, IDs and threshold all come from Resolve, and all three are
            // null when the extraction declares no Resolve block.
            result.Add(new KeyValuePair<string, CompiledDataExtraction>(key, new CompiledDataExtraction(
                source: extraction.Source,
                // The pattern is expanded per language.
                pattern: expander.Expand(extraction.Pattern),
                transformType: extraction.Transform,
                defaultValue: extraction.Default,
                required: extraction.Required,
                valueMap: valueMap,
                alternativeSources: extraction.AlternativeSources,
                fuzzyMatch: extraction.FuzzyMatch,
                fuzzyThreshold: extraction.FuzzyThreshold,
                fixedValue: extraction.Value,
                catalogRef: extraction.Resolve?.ValueRef,
                catalogIds: extraction.Resolve?.Value,
                catalogThreshold: extraction.Resolve?.FuzzyThreshold
            )));
        }

        return result;
    }

    /// <summary>
    /// Compiles state machine with delegate lookup and advanced conditions.
    /// </summary>
    private CompiledStateMachine? CompileStateMachine(StateMachineDefinition? definition)
    {
        // Policies without a state machine compile to null, and MarkPhaseChangeRegions marks
        // nothing for them.
        if (definition is null)
        {
            return null; // No state machine defined
        }

        // Detect duplicate state names (case-insensitive)
        var duplicateStates = definition.States.Keys
            .GroupBy(s => s.ToLowerInvariant())
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();

        // State keys that differ only in case, such as "Idle" and "idle", are rejected, because
        // compiled states are keyed by the lowercased name.
        if (duplicateStates.Any())
        {
            throw new InvalidOperationException(
                $"Duplicate state names found: {string.Join(", ", duplicateStates)}. Each state must have a unique name.");
        }

        // Validate that states don't use GamePhase names - policy should be detection-focused
        var gamePhaseNames = new[] { "inlobby", "matchstarting", "inmatch", "matchending",
                                     "inmenus", "notingame", "unspecified",
                                     "in_lobby", "match_starting", "in_match", "match_ending",
                                     "in_menus", "not_in_game" };
        // The list holds both the joined and the underscored spellings of the phase names, so
        // "InMatch" and "in_match" are both refused, in any casing.
        var invalidStates = new List<string>();
        var gamePhaseNamesSet = new HashSet<string>(gamePhaseNames, StringComparer.OrdinalIgnoreCase);

        foreach (var stateName in definition.States.Keys)
        {
            if (gamePhaseNamesSet.Contains(stateName.ToLowerInvariant()))
            {
                invalidStates.Add(stateName);
            }
        }

        if (invalidStates.Any())
        {
            throw new InvalidOperationException(
                $"State machine states must not use GamePhase names. Invalid states: {string.Join(", ", invalidStates)}. " +
                "Use detection-focused names like 'detecting_lobby', 'awaiting_map_capture', 'monitoring_match', etc.");
        }

        // Validate initial state exists
        if (!definition.States.Keys.Any(k => string.Equals(k, definition.Initial, StringComparison.OrdinalIgnoreCase)))
        {
            // The initial state must match a key ignoring case, but it is stored as written in the
            // compiled machine.
            throw new InvalidOperationException($"Initial state '{definition.Initial}' not found in state definitions.");
        }

        // Compiled states are keyed by the lowercased key and looked up ignoring case; transition
        // targets are checked against these keys below.
        var compiledStates = new Dictionary<string, CompiledState>(StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in definition.States)
        {
            var stateName = kvp.Key;
            var state = kvp.Value;

            // Log if key differs from state name (unusual but allowed)
            if (!string.Equals(stateName, state.Name, StringComparison.OrdinalIgnoreCase))
            {
                // Only a trace is written; a mismatched Name never affects the compiled state.
                _logger.LogTrace("State key '{Key}' differs from state name '{Name}'. Using key as canonical name.",
                    stateName, state.Name);
            }

            // Every transition compiles here, so an unknown action on any state aborts the whole
            // compile.
            var compiledTransitions = state.Transitions?.Select(CompileStateTransition).ToList();

            // The dictionary key, not state.Name, becomes the compiled name, keeping the key's
            // original casing.
            compiledStates[stateName.ToLowerInvariant()] = new CompiledState(
                name: stateName, // Use key as canonical name
                type: state.Type,
                onEntry: state.OnEntry,
                onExit: state.OnExit,
                transitions: compiledTransitions,
                timeout: state.TimeoutMs.HasValue ? TimeSpan.FromMilliseconds(state.TimeoutMs.Value) : null,
                timeoutTarget: state.TimeoutTarget,
                timeoutEmit: state.TimeoutEmit,
                samplingRate: state.SamplingRateMs.HasValue ? TimeSpan.FromMilliseconds(state.SamplingRateMs.Value) : null,
                consecutiveLobbyThreshold: state.ConsecutiveLobbyThreshold,
                suspendDetection: state.SuspendDetection
            );
        }

        // Global transitions compile the same way as per-state ones and stay null when the policy
        // declares none.
        var globalTransitions = definition.GlobalTransitions?.Select(CompileStateTransition).ToList();

        // One global transition with an event is enough to let every suspended state leave, so the
        // check below is skipped for all of them.
        var globalHasEventTransition = globalTransitions?.Any(t => !string.IsNullOrEmpty(t.Event)) == true;

        // A state that suspends detection with only timeout or condition transitions is rejected
        // unless a global event transition exists.
        foreach (var suspended in compiledStates.Values.Where(s => s.SuspendDetection))
        {
            if (!globalHasEventTransition &&
                !suspended.Transitions.Any(t => !string.IsNullOrEmpty(t.Event)))
            {
                throw new InvalidOperationException(
                    $"State '{suspended.Name}' suspends detection but has no event transition out; it could never be left.");
            }
        }

        // Transition targets from states and global transitions are gathered together; states
        // whose transition list is default contribute none.
        var allTargets = compiledStates.Values.SelectMany(s => s.Transitions.IsDefault ? Enumerable.Empty<CompiledStateTransition>() : s.Transitions)
            .Concat(globalTransitions is not null ? globalTransitions : Enumerable.Empty<CompiledStateTransition>())
            .ToList();
        var stateTargets = compiledStates.Values
            .Where(s => !string.IsNullOrEmpty(s.TimeoutTarget))
            .Select(s => s.TimeoutTarget!)
            .ToList();

        // Timeout targets are checked along with transition targets, and matching ignores case, so
        // a target "Monitoring" is valid when a state key is "monitoring".
        var invalidTargets = allTargets
            .Select(t => t.Target)
            .Concat(stateTargets)
            .Distinct()
            .Where(target => !compiledStates.ContainsKey(target.ToLowerInvariant()))
            .ToList();

        if (invalidTargets.Any())
        {
            throw new InvalidOperationException($"Invalid transition targets found: {string.Join(", ", invalidTargets)}. All targets must be valid state names.");
        }

        // History tracking values are passed through unchanged from the definition.
        return new CompiledStateMachine(
            initialState: definition.Initial,
            states: compiledStates,
            globalTransitions: globalTransitions,
            trackHistory: definition.TrackHistory,
            maxHistory: definition.MaxHistory);
    }

    /// <summary>
    /// Compiles a state transition with advanced condition support.
    /// </summary>
    private CompiledStateTransition CompileStateTransition(StateTransition transition)
    {
        // Transitions without a condition keep a null evaluator, not an always-true one.
        Func<IStateContext, bool>? conditionEvaluator = null;

        if (transition.Condition is not null)
        {
            conditionEvaluator = CompileTransitionCondition(transition.Condition);
        }

        var compiled = new CompiledStateTransition(
            target: transition.Target,
            eventId: transition.Event,
            condition: conditionEvaluator,
            priority: transition.Priority,
            emit: transition.Emit,
            action: transition.Action);

        // Any action must be one AbortsMatch recognizes; a transition with an unknown action
        // throws instead of being compiled without it.
        if (compiled.Action != null && !compiled.AbortsMatch)
        {
            throw new InvalidOperationException(
                $"Transition to '{transition.Target}' has unknown action '{transition.Action}' " +
                "(known: abort_match, discard_match).");
        }

        return compiled;
    }

    /// <summary>
    /// Compiles a transition condition with full support for And/Or/Not.
    /// </summary>
    private Func<IStateContext, bool> CompileTransitionCondition(TransitionCondition condition)
    {
        // Each case returns a closure over the condition. And, Or and Not compile their children
        // again inside the closure on every evaluation. An unknown type yields a delegate that is
        // always false.
        return condition.Type switch
        {
            ConditionType.Always => _ => true,
            ConditionType.Time => ctx => EvaluateTimeCondition(condition, ctx),
            ConditionType.Count => ctx => EvaluateCountCondition(condition, ctx),
            ConditionType.Data => ctx => EvaluateDataCondition(condition, ctx),
            ConditionType.And => ctx => EvaluateAndCondition(condition, ctx),
            ConditionType.Or => ctx => EvaluateOrCondition(condition, ctx),
            ConditionType.Not => ctx => EvaluateNotCondition(condition, ctx),
            _ => _ => false
        };
    }

    private bool EvaluateTimeCondition(TransitionCondition condition, IStateContext context)
    {
        // The value is whole milliseconds; a non-integer value makes the condition false. With
        // Value "5000" and no operator, the default ">=" makes it true once TimeInState reaches 5
        // seconds. "==" is not supported here and gives false.
        if (int.TryParse(condition.Value, out var ms))
        {
            var threshold = TimeSpan.FromMilliseconds(ms);
            return (condition.Operator ?? ">=") switch
            {
                ">" => context.TimeInState > threshold,
                ">=" => context.TimeInState >= threshold,
                "<" => context.TimeInState < threshold,
                "<=" => context.TimeInState <= threshold,
                _ => false
            };
        }
        return false;
    }

    private bool EvaluateCountCondition(TransitionCondition condition, IStateContext context)
    {
        // Unlike time conditions, there is no default operator: a missing operator gives false.
        // "==" is supported here.
        if (int.TryParse(condition.Value, out var count))
        {
            return condition.Operator switch
            {
                ">" => context.StateEntryCount > count,
                ">=" => context.StateEntryCount >= count,
                "<" => context.StateEntryCount < count,
                "<=" => context.StateEntryCount <= count,
                "==" => context.StateEntryCount == count,
                _ => false
            };
        }
        return false;
    }

    /// <summary>
    /// Without a Field, Value is the data key, and the condition holds when any data exists under
    /// it. With a Field, absent data is false. A null Value accepts any data, and otherwise the
    /// data's ToString must equal Value ignoring case, so Field "map" with Value "dust" matches
    /// stored "DUST".
    /// </summary>
    private bool EvaluateDataCondition(TransitionCondition condition, IStateContext context)
    {
        // Check if data field exists and matches condition
        if (string.IsNullOrEmpty(condition.Field))
        {
            // Check for any data with the specified key
            return context.GetData(condition.Value ?? "") is not null;
        }

        var data = context.GetData(condition.Field);
        if (data is null) return false;

        // If value is specified, check for equality
        return condition.Value is null || string.Equals(data.ToString(), condition.Value, StringComparison.OrdinalIgnoreCase);
    }

    private bool EvaluateAndCondition(TransitionCondition condition, IStateContext context)
    {
        // A null child list counts as satisfied, and an empty list is satisfied too, because All
        // over no items is true.
        if (condition.Conditions is null) return true;
        return condition.Conditions.All(c => CompileTransitionCondition(c)(context));
    }

    private bool EvaluateOrCondition(TransitionCondition condition, IStateContext context)
    {
        // A null or empty child list is never satisfied, because Any over no items is false.
        if (condition.Conditions is null) return false;
        return condition.Conditions.Any(c => CompileTransitionCondition(c)(context));
    }

    private bool EvaluateNotCondition(TransitionCondition condition, IStateContext context)
    {
        // Only the first child is negated, and any further children are ignored. With no children
        // the condition holds.
        if (condition.Conditions is null || condition.Conditions.Count == 0) return true;
        return !CompileTransitionCondition(condition.Conditions[0])(context);
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// The copy is shallow: the new dictionary has its own entries, but values such as lists are
    /// the same references as in the source.
    /// </summary>
    private static Dictionary<TKey, TValue>? CloneDictionary<TKey, TValue>(
        Dictionary<TKey, TValue>? source) where TKey : notnull
    {
        return source is null ? null : new Dictionary<TKey, TValue>(source);
    }

    private static Dictionary<TKey, TValue>? MergeDictionaries<TKey, TValue>(
        Dictionary<TKey, TValue>? target,
        Dictionary<TKey, TValue>? source,
        MergeMode mode) where TKey : notnull
    {
        // Replace ignores the target entirely and returns a copy of the source. Append copies the
        // target and lets source keys overwrite it, so a rule override merges key by key. For
        // example, defaults {in_match: 500, in_lobby: 2000} with an override {in_match: 250}
        // give {in_match: 250, in_lobby: 2000}.
        if (mode == MergeMode.Replace || target is null)
        {
            // In Append mode with a null target, the result is a copy of the source, or null when
            // both are null.
            return source is null ? null : new Dictionary<TKey, TValue>(source);
        }

        var result = new Dictionary<TKey, TValue>(target);
        if (mode == MergeMode.Append && source is not null)
        {
            foreach (var (key, value) in source)
            {
                result[key] = value;
            }
        }
        return result;
    }

    private static Dictionary<string, List<string>>? ConvertKeywordSets(
        Dictionary<string, KeywordSet>? keywordSets)
    {
        // A null section stays null, and the compile step then returns an empty map for it.
        if (keywordSets is null) return null;

        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, set) in keywordSets)
        {
            // A set with no values becomes an empty list, which CompileKeywords or CompilePatterns
            // then drops as an empty category.
            result[key] = set.Values ?? [];
        }
        return result;
    }

    private static Dictionary<string, List<string>>? ConvertPatternSets(
        Dictionary<string, PatternSet>? patternSets)
    {
        if (patternSets is null) return null;

        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, set) in patternSets)
        {
            result[key] = set.Values ?? [];
        }
        return result;
    }

    /// <summary>
    /// Policy ROI to OCR region. Coordinates are clamped to 0..1 and `ReadEvery` is
    /// floored at 1 so a 0/negative value can never disable or invert the thriftiness gate.
    /// </summary>
    private OcrRegion ClampRegion(RoiRegion r)
    {
        // Zero-sized regions are only warned about and still compiled; negative sizes fall to the
        // debug log and are clamped to 0 below.
        if (r.Width == 0 || r.Height == 0)
        {
            _logger.LogWarning("ROI region {Id} has zero dimensions: X={X}, Y={Y}, W={Width}, H={Height}", r.Id, r.X, r.Y, r.Width, r.Height);
        }
        else
        {
            _logger.LogDebug("ROI region {Id}: X={X}, Y={Y}, W={Width}, H={Height}", r.Id, r.X, r.Y, r.Width, r.Height);
        }

        // Each coordinate is clamped separately, so X 1.3 becomes 1 and -0.2 becomes 0. Lobby
        // types are trimmed, lowercased and deduplicated; an empty list becomes null. ReadIf
        // exists only when it names a region. Its regex has a 100 ms timeout. Value splits on
        // commas with blanks dropped, so "a, b,,c" gives {a, b, c}. Its phases are trimmed and
        // lowercased.
        return new OcrRegion(
            r.Id,
            Math.Clamp(r.X, 0f, 1f),
            Math.Clamp(r.Y, 0f, 1f),
            Math.Clamp(r.Width, 0f, 1f),
            Math.Clamp(r.Height, 0f, 1f),
            r.Priority,
            r.MinConfidence,
            r.OcrHint,
            r.Preproc,
            r.Scale,
            r.Invert,
            r.Multiline,
            r.CaseNorm,
            r.Charset,
            r.ValidationRegex,
            r.AllowRotation)
        {
            ReadEvery = Math.Max(1, r.ReadEvery ?? 1),
            TallestLine = r.TallestLine ?? false,
            ReadWhenLobbyTypes = r.ReadWhenLobbyType is { Count: > 0 } types
                ? [.. types.Select(t => t.Trim().ToLowerInvariant()).Distinct()]
                : null,
            ReadIf = r.ReadIf is { Region.Length: > 0 } ri
                ? new RegionReadCondition(
                    ri.Region,
                    string.IsNullOrWhiteSpace(ri.ValueRef) ? null : ri.ValueRef.Trim(),
                    ri.FuzzyThreshold,
                    string.IsNullOrEmpty(ri.Matches)
                        ? null
                        : new Regex(
                            ri.Matches,
                            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase,
                            TimeSpan.FromMilliseconds(100)))
                {
                    // Exact allowed values; any one of them matches.
                    AllowedIds = string.IsNullOrWhiteSpace(ri.Value)
                        ? null
                        : ri.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase),
                    Phases = ri.Phases is { Count: > 0 } phases
                        ? phases.Select(p => p.Trim().ToLowerInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase)
                        : null,
                }
                : null,
        };
    }

    #endregion

    #region Internal Types

    /// <summary>
    /// Mutable working copy of the defaults that rule overrides are merged into before compilation.
    /// A null dictionary means the section is absent and compiles to an empty map.
    /// </summary>
    private class ResolvedPolicy
    {
        public float MinConfidence { get; set; }
        public int MaxResultAgeMs { get; set; }
        public Dictionary<string, List<string>>? Keywords { get; set; }
        public Dictionary<string, List<string>>? Patterns { get; set; }
        public Dictionary<string, RoiSet>? RoiSets { get; set; }
        public Dictionary<string, int>? SamplingRatesMs { get; set; }
        public Dictionary<string, int>? MinEvidenceCount { get; set; }
    }

    /// <summary>
    /// Append merges key by key; Replace swaps in the source dictionary wholesale.
    /// </summary>
    private enum MergeMode { Replace, Append }

    #endregion
}
