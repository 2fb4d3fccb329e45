using System.Text.Json.Serialization;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Detection Policy JSON model representing the structure of policy files.
/// </summary>
public sealed class DetectionPolicyJson
{
    /// <summary>
    /// Always serialized with this default unless the JSON supplies its own.
    /// </summary>
    [JsonPropertyName("$schema")]
    public string Schema { get; set; } = "https://policies.example/schemas/detection-policy/v1.json";

    /// <summary>
    /// Required members must appear in the JSON or deserialization fails.
    /// </summary>
    [JsonPropertyName("schema_version")]
    public required int SchemaVersion { get; set; }

    [JsonPropertyName("policy_version")]
    public required string PolicyVersion { get; set; }

    [JsonPropertyName("min_strategy_version")]
    public string? MinStrategyVersion { get; set; }

    [JsonPropertyName("max_strategy_version")]
    public string? MaxStrategyVersion { get; set; }

    [JsonPropertyName("requires_catalog")]
    public CatalogRequirement? RequiresCatalog { get; set; }

    [JsonPropertyName("guards")]
    public required PolicyGuards Guards { get; set; }

    [JsonPropertyName("defaults")]
    public required PolicyDefaults Defaults { get; set; }

    /// <summary>
    /// Defaults to an empty list so a policy without rules needs no null check.
    /// </summary>
    [JsonPropertyName("rules")]
    public List<PolicyRule> Rules { get; set; } = [];

    [JsonPropertyName("keywords")]
    public Dictionary<string, KeywordSet>? Keywords { get; set; }

    [JsonPropertyName("patterns")]
    public Dictionary<string, PatternSet>? Patterns { get; set; }

    [JsonPropertyName("roi_sets")]
    public Dictionary<string, RoiSet>? RoiSets { get; set; }

    /// <summary>
    /// Semantic events emitted by the policy to be consumed by the state machine.
    /// </summary>
    [JsonPropertyName("semantic_events")]
    public List<SemanticEventDefinition>? SemanticEvents { get; set; }

    /// <summary>
    /// The declarative state machine that drives match detection flow.
    /// </summary>
    [JsonPropertyName("state_machine")]
    public StateMachineDefinition? StateMachine { get; set; }

    /// <summary>
    /// Returns true when any template ROI set requires angle-estimation and deskewing before scoring.
    /// </summary>
    public bool RequiresRotationSupport()
    {
        // Policies without ROI sets never need rotation support.
        if (RoiSets == null || RoiSets.Count == 0)
        {
            return false;
        }

        foreach (RoiSet roiSet in RoiSets.Values)
        {
            // A null region list is skipped rather than treated as an error.
            if (roiSet.Regions == null)
            {
                continue;
            }

            foreach (RoiRegion region in roiSet.Regions)
            {
                // Only an explicit true counts; null and false both mean no rotation.
                if (region.AllowRotation == true)
                {
                    return true;
                }
            }
        }

        return false;
    }

    [JsonPropertyName("metadata")]
    public PolicyMetadata? Metadata { get; set; }
}

/// <summary>
/// Catalog compatibility requirement embedded in the policy.
/// </summary>
public sealed class CatalogRequirement
{
    [JsonPropertyName("key")]
    public required string Key { get; set; }

    [JsonPropertyName("min_version")]
    public string? MinVersion { get; set; }

    [JsonPropertyName("schema_min")]
    public int? SchemaMin { get; set; }
}

/// <summary>
/// Safety guards that protect policy execution.
/// </summary>
public sealed class PolicyGuards
{
    /// <summary>
    /// These guard values are used as-is when the JSON omits them.
    /// </summary>
    [JsonPropertyName("max_regexes")]
    public int MaxRegexes { get; set; } = 100;

    [JsonPropertyName("max_regex_length")]
    public int MaxRegexLength { get; set; } = 500;

    /// <summary>
    /// Leading and trailing wildcards are disallowed unless a policy turns them on.
    /// </summary>
    [JsonPropertyName("regex_allow_leading_wildcard")]
    public bool RegexAllowLeadingWildcard { get; set; } = false;

    [JsonPropertyName("regex_allow_trailing_wildcard")]
    public bool RegexAllowTrailingWildcard { get; set; } = false;

    [JsonPropertyName("max_keywords_per_category")]
    public int MaxKeywordsPerCategory { get; set; } = 2000;

    [JsonPropertyName("max_total_keywords")]
    public int MaxTotalKeywords { get; set; } = 10000;

    [JsonPropertyName("ocr_timeout_ms")]
    public int OcrTimeoutMs { get; set; } = 500;

    [JsonPropertyName("regex_timeout_ms")]
    public int RegexTimeoutMs { get; set; } = 100;

    [JsonPropertyName("max_candidates")]
    public int MaxCandidates { get; set; } = 10;

    [JsonPropertyName("max_roi_regions")]
    public int MaxRoiRegions { get; set; } = 20;

    [JsonPropertyName("max_roi_sets_per_phase")]
    public int MaxRoiSetsPerPhase { get; set; } = 5;

    [JsonPropertyName("max_evidence_snippets")]
    public int MaxEvidenceSnippets { get; set; } = 10;

    /// <summary>
    /// 10485760 bytes is 10 × 1024 × 1024, i.e. 10 MiB.
    /// </summary>
    [JsonPropertyName("max_json_size_bytes")]
    public int MaxJsonSizeBytes { get; set; } = 10485760; // 10MB
}

/// <summary>
/// Default policy behaviors and thresholds.
/// </summary>
public sealed class PolicyDefaults
{
    /// <summary>
    /// Fallback confidence threshold when no rule overrides it.
    /// </summary>
    [JsonPropertyName("min_confidence")]
    public float MinConfidence { get; set; } = 0.75f;

    /// <summary>
    /// Keyed by name; defaults to empty so lookups need no null check.
    /// </summary>
    [JsonPropertyName("sampling_rates_ms")]
    public Dictionary<string, int> SamplingRatesMs { get; set; } = [];

    [JsonPropertyName("min_evidence_count")]
    public Dictionary<string, int> MinEvidenceCount { get; set; } = [];

    /// <summary>
    /// Not initialized, so an omitted value takes the enum's zero member.
    /// </summary>
    [JsonPropertyName("unknown_phase_behavior")]
    public UnknownPhaseBehavior UnknownPhaseBehavior { get; set; }

    [JsonPropertyName("max_result_age_ms")]
    public int MaxResultAgeMs { get; set; } = 2000;

    [JsonPropertyName("fallback_lobby_type")]
    public string? FallbackLobbyType { get; set; }

    [JsonPropertyName("min_match_duration_ms")]
    public int? MinMatchDurationMs { get; set; }
}

/// <summary>
/// A detection rule that matches context and applies overrides.
/// </summary>
public sealed class PolicyRule
{
    /// <summary>
    /// Defaults to 0 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("match")]
    public required RuleMatch Match { get; set; }

    [JsonPropertyName("apply")]
    public required PolicyOverrides Apply { get; set; }
}

/// <summary>
/// Conditions for matching a detection context.
/// </summary>
public sealed class RuleMatch
{
    /// <summary>
    /// Each null field here is a wildcard in DetectionContext.Matches; locale also accepts "*"
    /// prefix/suffix patterns.
    /// </summary>
    [JsonPropertyName("locale")]
    public string? Locale { get; set; }

    [JsonPropertyName("platform")]
    public string? Platform { get; set; }

    [JsonPropertyName("renderer")]
    public string? Renderer { get; set; }

    [JsonPropertyName("aspect_ratio")]
    public string? AspectRatio { get; set; }

    /// <summary>
    /// Bounds are inclusive vertical pixel counts, either of which may be omitted.
    /// </summary>
    [JsonPropertyName("resolution_min")]
    public int? ResolutionMin { get; set; }

    [JsonPropertyName("resolution_max")]
    public int? ResolutionMax { get; set; }

    [JsonPropertyName("theme")]
    public string? Theme { get; set; }

    [JsonPropertyName("display_profile")]
    public string? DisplayProfile { get; set; }
}

/// <summary>
/// Overrides to apply when a rule matches.
/// </summary>
public sealed class PolicyOverrides
{
    /// <summary>
    /// Null members leave the defaults untouched; only supplied values override.
    /// </summary>
    [JsonPropertyName("min_confidence")]
    public float? MinConfidence { get; set; }

    [JsonPropertyName("sampling_rates_ms")]
    public Dictionary<string, int>? SamplingRatesMs { get; set; }

    [JsonPropertyName("min_evidence_count")]
    public Dictionary<string, int>? MinEvidenceCount { get; set; }

    [JsonPropertyName("keywords")]
    public Dictionary<string, KeywordSet>? Keywords { get; set; }

    [JsonPropertyName("patterns")]
    public Dictionary<string, PatternSet>? Patterns { get; set; }

    [JsonPropertyName("roi_sets")]
    public Dictionary<string, RoiSet>? RoiSets { get; set; }
}

/// <summary>
/// Set of keywords for a detection category.
/// </summary>
public sealed class KeywordSet
{
    [JsonPropertyName("values")]
    public required List<string> Values { get; set; }

    [JsonPropertyName("locale")]
    public string? Locale { get; set; }

    /// <summary>
    /// Merge mode for this keyword set.
    /// </summary>
    [JsonPropertyName("mode")]
    public MergeMode Mode { get; set; } = MergeMode.Append;
}

/// <summary>
/// Set of regex patterns for a detection category.
/// </summary>
public sealed class PatternSet
{
    /// <summary>
    /// Merge mode for this pattern set.
    /// </summary>
    [JsonPropertyName("mode")]
    public MergeMode Mode { get; set; }

    [JsonPropertyName("values")]
    public required List<string> Values { get; set; }

    [JsonPropertyName("locale")]
    public string? Locale { get; set; }

    /// <summary>
    /// Defaults to ignore-case and culture-invariant matching when omitted.
    /// </summary>
    [JsonPropertyName("regex_options")]
    public RegexOptionsJson RegexOptions { get; set; } = new();
}

/// <summary>
/// Regex options for pattern matching.
/// </summary>
public sealed class RegexOptionsJson
{
    [JsonPropertyName("ignore_case")]
    public bool IgnoreCase { get; set; } = true;

    [JsonPropertyName("multiline")]
    public bool Multiline { get; set; }

    [JsonPropertyName("singleline")]
    public bool Singleline { get; set; }

    [JsonPropertyName("culture_invariant")]
    public bool CultureInvariant { get; set; } = true;
}

/// <summary>
/// Set of regions of interest for OCR processing.
/// </summary>
public sealed class RoiSet
{
    [JsonPropertyName("regions")]
    public required List<RoiRegion> Regions { get; set; }

    /// <summary>
    /// ROI set identifier for grouping regions.
    /// </summary>
    [JsonPropertyName("set_id")]
    public required string RoiSetId { get; set; }

    /// <summary>
    /// Phase this ROI set applies to (lobby, confirm, in_game).
    /// </summary>
    [JsonPropertyName("phase")]
    public string? Phase { get; set; }
}

/// <summary>
/// A rectangular region of interest for OCR.
/// </summary>
public sealed class RoiRegion
{
    [JsonPropertyName("id")]
    public required string Id { get; set; }

    /// <summary>
    /// Left edge, normalized 0.0 (left) to 1.0 (right).
    /// </summary>
    [JsonPropertyName("x")]
    public float X { get; set; }

    /// <summary>
    /// Top edge, normalized 0.0 (top) to 1.0 (bottom).
    /// </summary>
    [JsonPropertyName("y")]
    public float Y { get; set; }

    /// <summary>
    /// Width, normalized 0.0–1.0 relative to frame width.
    /// </summary>
    [JsonPropertyName("w")]
    public float Width { get; set; }

    /// <summary>
    /// Height, normalized 0.0–1.0 relative to frame height.
    /// </summary>
    [JsonPropertyName("h")]
    public float Height { get; set; }

    [JsonPropertyName("priority")]
    public int Priority { get; set; }

    [JsonPropertyName("min_confidence")]
    public float? MinConfidence { get; set; }

    [JsonPropertyName("ocr_hint")]
    public OcrHint? OcrHint { get; set; }

    [JsonPropertyName("preproc")]
    public OcrPreprocProfile? Preproc { get; set; }

    /// <summary>
    /// Optional per-region settings stay null when omitted.
    /// </summary>
    [JsonPropertyName("scale")]
    public float? Scale { get; set; }

    [JsonPropertyName("invert")]
    public bool? Invert { get; set; }

    [JsonPropertyName("multiline")]
    public bool? Multiline { get; set; }

    [JsonPropertyName("tallest_line")]
    public bool? TallestLine { get; set; }

    [JsonPropertyName("case_norm")]
    public OcrCaseNorm? CaseNorm { get; set; }

    [JsonPropertyName("charset")]
    public string? Charset { get; set; }

    [JsonPropertyName("validation_regex")]
    public string? ValidationRegex { get; set; }

    /// <summary>
    /// When true, small skew angles are estimated and corrected before OCR.
    /// </summary>
    [JsonPropertyName("allow_rotation")]
    public bool? AllowRotation { get; set; }

    /// <summary>
    /// OCR cadence in detection ticks. 1 = every tick; 2 = every other tick.
    /// </summary>
    [JsonPropertyName("read_every")]
    public int? ReadEvery { get; set; }

    /// <summary>
    /// Skip OCR for this region when the current lobby anchor predicts a different lobby type.
    /// </summary>
    [JsonPropertyName("read_when_lobby_type")]
    public List<string>? ReadWhenLobbyType { get; set; }

    /// <summary>
    /// Fuzzy conditional gate. Skips OCR when the referenced region's cached text confirms a known state.
    /// </summary>
    [JsonPropertyName("read_if")]
    public RegionReadIf? ReadIf { get; set; }
}

/// <summary>
/// The logical condition for a region read.
/// -> "If the 'region' equals 'valueRef' then execute OCR".
/// </summary>
public sealed class RegionReadIf
{
    /// <summary>
    /// Target region reference that OCR reading will depend on (e.g. anchor).
    /// </summary>
    [JsonPropertyName("region")]
    public string? Region { get; set; }

    /// <summary>
    /// The reference text of "region" field.
    /// </summary>
    [JsonPropertyName("valueRef")]
    public string? ValueRef { get; set; }

    /// <summary>
    /// The sensitivity percentage for comparing "region" with "valueRef". e.g. 75.
    /// </summary>
    [JsonPropertyName("fuzzy_threshold")]
    public int? FuzzyThreshold { get; set; }

    /// <summary>
    /// Exact-match fallback.
    /// </summary>
    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>
    /// Regex fallback.
    /// </summary>
    [JsonPropertyName("matches")]
    public string? Matches { get; set; }

    /// <summary>
    /// Phases of the referenced region.
    /// </summary>
    [JsonPropertyName("phases")]
    public List<string>? Phases { get; set; }
}
