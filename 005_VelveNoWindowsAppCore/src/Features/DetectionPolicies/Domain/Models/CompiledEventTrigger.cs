using System.Collections.Immutable;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Immutable compiled event trigger ready for runtime evaluation.
/// </summary>
public sealed class CompiledEventTrigger
{
    /// <summary>
    /// Trailing variant suffix appended to ROI set IDs at runtime.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VariantSuffix =
        new(@"_[A-Za-z0-9\-_]{8}$", System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Lowercased canonical ID with the variant suffix removed.
    /// </summary>
    private static string CanonicalizeRoiSetId(string id)
    {
        // Lowercasing precedes the replacement, and the suffix is the eight-character URL-safe hash
        // after an underscore, which may itself hold '-' or '_', e.g. "match_hud_ab12cd34" becomes "match_hud".
        return VariantSuffix.Replace(id.ToLowerInvariant(), string.Empty);
    }

    /// <summary>
    /// Type of trigger (match start indicator, endgame indicator, etc.)
    /// </summary>
    public TriggerType Type { get; }

    /// <summary>
    /// Index of this trigger within the event (for cooldown tracking)
    /// </summary>
    public int TriggerIndex { get; }

    /// <summary>
    /// Predicate evaluated against evidence context
    /// </summary>
    public IEvidencePredicate EvidencePredicate { get; }

    /// <summary>
    /// Optional set of ROI sets to restrict this trigger to (lowercased).
    /// When null, this trigger applies to any ROI set.
    /// </summary>
    public ImmutableHashSet<string>? RoiSets { get; }

    /// <summary>
    /// Optional set of phases to restrict this trigger to.
    /// When specified, this trigger will only be evaluated during the specified phase(s).
    /// When null, this trigger applies to any phase.
    /// </summary>
    public ImmutableHashSet<string>? Phases { get; }

    /// <summary>
    /// Cooldown between repeated firings of this trigger
    /// </summary>
    public TimeSpan Cooldown { get; }

    /// <summary>
    /// When true, evidence must come from the current frame only.
    /// </summary>
    public bool SameFrame { get; }

    /// <summary>
    /// Trigger-local recency window for evidence samples.
    /// </summary>
    public TimeSpan TimeWindow { get; }

    /// <summary>
    /// Confidence multiplier applied after this trigger's normal confidence formula.
    /// </summary>
    public float Boost { get; }

    public CompiledEventTrigger(
        TriggerType type,
        int triggerIndex,
        IEvidencePredicate predicate,
        IEnumerable<string>? roiSets,
        IEnumerable<string>? phases,
        TimeSpan cooldown,
        bool sameFrame,
        TimeSpan timeWindow,
        float boost = 1.0f)
    {
        Type = type;
        TriggerIndex = triggerIndex;
        EvidencePredicate = predicate;
        // Sets hold lowercased ids with ordinal comparison, so lookups must lowercase their input
        // first.
        RoiSets = roiSets?.Select(r => r.ToLowerInvariant()).ToImmutableHashSet(StringComparer.Ordinal);
        Phases = phases?.Select(p => p.ToLowerInvariant()).ToImmutableHashSet(StringComparer.Ordinal);
        Cooldown = cooldown;
        SameFrame = sameFrame;
        // A zero or negative window falls back to two seconds.
        TimeWindow = timeWindow <= TimeSpan.Zero ? TimeSpan.FromSeconds(2) : timeWindow;
        // Boost is clamped to 0.1..2.0, so a trigger can at most double its raw ratio before the
        // final cap at 1.
        Boost = Math.Clamp(boost, 0.1f, 2.0f);
        SeenWithinRequirements = CollectSeenWithin(predicate).ToImmutableArray();
    }

    public ImmutableArray<CompiledEvidenceRequirement> SeenWithinRequirements { get; }

    private static IEnumerable<CompiledEvidenceRequirement> CollectSeenWithin(IEvidencePredicate predicate)
    {
        // Only requirements with SeenWithin are collected, walking through And/Or composites;
        // other predicate kinds contribute nothing.
        if (predicate is EvidenceRequirementPredicate req && req.Requirement?.SeenWithin.HasValue == true)
            return [req.Requirement];
        if (predicate is AndPredicate andPredicate)
            return andPredicate.Predicates.SelectMany(CollectSeenWithin);
        if (predicate is OrPredicate orPredicate)
            return orPredicate.Predicates.SelectMany(CollectSeenWithin);
        return Enumerable.Empty<CompiledEvidenceRequirement>();
    }

    /// <summary>
    /// Checks if this trigger applies to the given phase and ROI set context.
    /// </summary>
    public bool AppliesTo(string? currentPhase, string? currentRoiSet)
    {
        // A null current phase or ROI set passes the corresponding restriction.
        if (Phases is not null && currentPhase is not null)
        {
            if (!Phases.Contains(currentPhase.ToLowerInvariant()))
                return false;
        }

        if (RoiSets is not null && currentRoiSet is not null)
        {
            // Exact match first; then match the canonical ID with the runtime variant suffix removed.
            var normalizedCurrent = currentRoiSet.ToLowerInvariant();
            if (RoiSets.Contains(normalizedCurrent))
                return true;
            var canonical = CanonicalizeRoiSetId(currentRoiSet);
            if (RoiSets.Contains(canonical))
                return true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Evaluates this trigger against the provided evidence context.
    /// Returns a tuple of (confidence [0..1], evidenceData).
    /// </summary>
    public (float confidence, Dictionary<string, object> evidenceData) Evaluate(IEvidenceContext context)
    {
        // SameFrame compares the sample frame ticks against the current frame id; otherwise
        // samples older than TimeWindow are ignored.
        Func<EvidenceSample, bool> temporalFilter = SameFrame
            ? sample => sample.FrameTicks100ns == context.CurrentFrameId
            : sample => (context.Timestamp - sample.WallClockUtc) <= TimeWindow;

        // Satisfactions are recorded before the predicate runs, using a throwaway dictionary, so a
        // same-frame hit is already visible to the SeenWithin lookback.
        foreach (var requirement in SeenWithinRequirements)
        {
            if (requirement.IsSatisfied(context, temporalFilter, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)))
                context.RecordEvidenceSeen(requirement.RecencyKey!);
        }

        var (requiredMatched, requiredTotal, optionalMatched, evidenceData) = EvidencePredicate.Evaluate(context, temporalFilter);
        
        // With no required weight, the ratio is optional over itself, so any optional match scores
        // 1 before boost; e.g. required 2 of 2 plus optional 1 gives 3/2, capped at 1.
        var total = requiredTotal > 0 ? requiredTotal : (requiredMatched + optionalMatched);
        if (total == 0) total = 1; // Avoid division by zero
        
        // Any unmet required weight zeroes the trigger, whatever the optional matches.
        if (requiredTotal > 0 && requiredMatched < requiredTotal)
            return (0f, evidenceData);
        
        return (Math.Min((requiredMatched + optionalMatched) / total * Boost, 1.0f), evidenceData);
    }
}
