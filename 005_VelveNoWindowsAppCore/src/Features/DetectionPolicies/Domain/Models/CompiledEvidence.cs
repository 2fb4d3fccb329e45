/*
 * Compiled, ready-to-evaluate forms of detection-policy rules: an OR combinator over evidence
 * predicates, a per-source evidence requirement, and a value extraction. The two compiled classes
 * do their parsing once in the constructor, so evaluation only reads immutable state. That parsing
 * lower-cases source keys, clamps weights and thresholds, splits comma lists and compiles
 * case-insensitive regexes. A requirement pulls samples for its source and region from an
 * IEvidenceContext and tests them with its operator. On success it writes the sample or
 * fuzzy-resolved value into a dictionary the caller supplies, and fuzzy operators can also record
 * resolved values back into the context. An extraction turns raw text into a value through an
 * optional pattern, transform, default and value map, applied in that order.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Common;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// OR predicate — matches when any child predicate matches and reports the best-scoring child.
/// </summary>
public sealed class OrPredicate : IEvidencePredicate
{
    private readonly ImmutableArray<IEvidencePredicate> _predicates;

    public OrPredicate(IEnumerable<IEvidencePredicate> predicates)
    {
        // Copies the children once; their order is the evaluation order and decides ties.
        _predicates = predicates.ToImmutableArray();
    }

    public IEnumerable<IEvidencePredicate> Predicates => _predicates;

    /// <summary>
    /// Each child's tuple is read by position as (score, threshold, strength, extracted). A child
    /// matches when its threshold is positive and its score reaches that threshold.
    /// </summary>
    public (float requiredMatched, float requiredTotal, float optionalMatched, Dictionary<string, object> evidenceData) Evaluate(
        IEvidenceContext context, Func<EvidenceSample, bool> temporalFilter)
    {
        float bestScore = 0;
        // MaxValue marks that no positive threshold has been seen yet, and is turned back into 0
        // on return.
        float bestThreshold = float.MaxValue;
        float bestStrength = 0f;
        Dictionary<string, object>? bestExtracted = null;

        for (int i = 0; i < _predicates.Length; i++)
        {
            var predicate = _predicates[i];
            var (score, threshold, strength, extracted) = predicate.Evaluate(context, temporalFilter);

            // Matched child. A match has score > 0 while bestScore is still 0 after a threshold-0
            // child is taken, so a match always replaces such a child.
            if (threshold > 0 && score >= threshold)
            {
                // Highest score wins; an exact tie keeps the first.
                if (bestExtracted == null || score > bestScore)
                {
                    bestThreshold = threshold;
                    bestStrength = strength;
                    bestExtracted = extracted;
                    bestScore = score;
                }
            }
            else if (threshold == 0 && strength > bestStrength && bestExtracted == null)
            {
                // Lifecycle-presence child (threshold 0): taken only while no child has matched yet.
                bestStrength = strength;
                bestExtracted = extracted;
                // bestExtracted is now non-null, so no later threshold-0 child can replace this
                // one; only the first with positive strength is kept.
                bestThreshold = 0;
            }

            // Every positive threshold lowers the reported threshold, even after a match. Example:
            // children (3,3) then (1,2): the first matches and sets threshold 3, then the second
            // lowers it to 2, giving (3, 2, ...).
            if (threshold > 0 && threshold < bestThreshold)
            {
                bestThreshold = threshold;
            }
        }

        if (bestExtracted == null)
        {
            // No child matched and none had positive strength. Score and strength are 0, data is a
            // fresh empty case-insensitive dictionary, and threshold is the smallest positive
            // child threshold, or 0 if there was none.
            return (0, bestThreshold == float.MaxValue ? 0 : bestThreshold, 0f, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
        }

        // The returned data is the winning child's own dictionary instance.
        return (bestScore, bestThreshold == float.MaxValue ? 0 : bestThreshold, bestStrength, bestExtracted);
    }
}

/// <summary>
/// Compiled evidence requirement with pre-parsed values and pre-compiled regex.
/// </summary>
public sealed class CompiledEvidenceRequirement
{
    public string Source { get; }
    public string Value { get; }
    /// <summary>
    /// Catalog key used to resolve catalog-backed predicates, or <c>null</c> when the
    /// predicate is fully constant.
    /// </summary>
    public string? ValueRef { get; }
    /// <summary>Score-limit mode names checked by <c>AtScoreLimit</c> predicates.</summary>
    public ImmutableArray<string> ScoreLimitModes { get; } = ImmutableArray<string>.Empty;

    public System.Text.RegularExpressions.Regex? Pattern { get; }
    public ImmutableHashSet<string>? KeywordSet { get; }
    /// <summary>
    /// Allowed catalog ids for fuzzy-any-of-catalog predicates; null means all ids are allowed.
    /// </summary>
    public ImmutableHashSet<string>? AllowedIds { get; }
    /// <summary>
    /// Fuzzy-match threshold (0-100) for <c>FuzzyAnyOf</c> predicates; null for other operators.
    /// </summary>
    public int? FuzzyThreshold { get; }
    public EvidenceOperator Operator { get; }
    public bool Required { get; }
    public float Weight { get; }
    public string? Region { get; }
    /// <summary>
    /// Temporal latch window; requires a <see cref="RecencyKey"/>.
    /// </summary>
    public TimeSpan? SeenWithin { get; }
    /// <summary>Recency key; set only together with <see cref="SeenWithin"/>.</summary>
    public string? RecencyKey { get; }
    /// <summary>
    /// When true the predicate is SATISFIED only when the condition FAILS — an absence
    /// requirement. <see cref="IsSatisfied"/> returns early before any evidence extraction.
    /// </summary>
    public bool Negate { get; }

    /// <summary>
    /// Fills only the fields its operator uses: Pattern for Matches, KeywordSet for AnyOf,
    /// AllowedIds for FuzzyAnyOfCatalog and ScoreLimitModes for AtScoreLimit. The others stay null
    /// or empty.
    /// </summary>
    public CompiledEvidenceRequirement(
        string source,
        string value,
        EvidenceOperator op,
        bool required,
        float weight,
        string? region,
        int? fuzzyThreshold = null,
        string? valueRef = null,
        TimeSpan? seenWithin = null,
        string? recencyKey = null,
        bool negate = false)
    {
        // Throws before any field is set: a latch window without a recency key is rejected, and so
        // is a latch on an absence requirement.
        if (seenWithin != null && string.IsNullOrEmpty(recencyKey))
            throw new ArgumentException("A seen-within requirement needs a recency key", nameof(recencyKey));
        if (seenWithin != null && negate)
            throw new ArgumentException("A negated requirement cannot be seen-within", nameof(negate));
        Negate = negate;
        SeenWithin = seenWithin;
        // The recency key is dropped when there is no window, so a non-null RecencyKey always
        // implies a non-null SeenWithin.
        RecencyKey = seenWithin != null ? recencyKey : null;

        // Source and Region are lower-cased with the invariant culture before the context is
        // queried. Value keeps its case because every comparison is case-insensitive or goes
        // through regex, fuzzy or compact forms.
        Source = source.ToLowerInvariant();
        Value = value;
        ValueRef = valueRef;
        Operator = op;
        Required = required;
        // Out-of-range weights are clamped, e.g. 1.5 becomes 1 and -0.2 becomes 0.
        Weight = Math.Clamp(weight, 0f, 1f);
        Region = region?.ToLowerInvariant();
        FuzzyThreshold = fuzzyThreshold;

        // IgnoreCase with CultureInvariant makes case folding independent of the machine's
        // culture. Compiled spends construction time for faster repeated matching.
        if (op == EvidenceOperator.Matches && !string.IsNullOrEmpty(value))
        {
            try
            {
                Pattern = new System.Text.RegularExpressions.Regex(
                    value,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.Compiled
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            }
            catch
            {
                // Invalid expressions degrade to a non-matching predicate.
                Pattern = null;
            }
        }

        if (op == EvidenceOperator.AnyOf && !string.IsNullOrEmpty(value))
        {
            // Keywords go through the same OcrText.Compact that Passes applies to samples, and any
            // that compact to nothing are dropped; the split already removes blank entries such as
            // the middle of 'a, ,b'. An empty value leaves KeywordSet null, and then AnyOf never
            // matches.
            KeywordSet = [.. value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(OcrText.Compact)
                .Where(k => k.Length > 0)];
        }

        if (op == EvidenceOperator.FuzzyAnyOfCatalog && !string.IsNullOrWhiteSpace(value))
        {
            // Ids are compared case-insensitively. A blank value leaves AllowedIds null, which
            // Passes forwards unchanged to the catalog lookup.
            AllowedIds = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
        }

        if (op == EvidenceOperator.AtScoreLimit && !string.IsNullOrWhiteSpace(value))
        {
            // Mode names are kept trimmed and as written; each is looked up through
            // context.GetScoreLimit.
            ScoreLimitModes = [.. value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        }
    }

    /// <summary>
    /// True when the reading is a bare number equal to the score limit of one of the
    /// configured modes.
    /// </summary>
    private bool IsAtScoreLimit(IEvidenceContext context, string text)
    {
        string value = text.Trim();
        // Only 1 to 6 ASCII digits are accepted after trimming, so signs, separators and decimals
        // are rejected and the number always fits in an int. Example: ' 21 ' parses to 21, while
        // '21.0' and '-21' return false.
        if (value.Length == 0 || value.Length > 6 ||
            !value.All(char.IsAsciiDigit) ||
            !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
            return false;

        // Matches when any configured mode has a limit equal to n; with no modes the result is
        // false.
        foreach (string limitMode in ScoreLimitModes)
        {
            if (context.GetScoreLimit(limitMode) is { } limit && n == limit)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Evaluates the predicate against the context, using the temporal filter to select evidence.
    /// </summary>
    public bool IsSatisfied(IEvidenceContext context, Func<EvidenceSample, bool> temporalFilter, Dictionary<string, object> extractedData)
    {
        // Samples are filtered by the caller's time window and materialized once, because each
        // branch below reads them.
        var evidence = context.GetEvidence(Source, Region).Where(temporalFilter).ToList();

        if (Operator == EvidenceOperator.Exists)
        {
            // Negate inverts "any sample present".
            return evidence.Any() != Negate;
        }

        // Mirror of Exists: true when there are no samples, and Negate turns it back into 'some
        // sample present'.
        if (Operator == EvidenceOperator.Absent)
        {
            return evidence.Any() == Negate;
        }

        // A negated value operator holds when no sample passes, including when there are no
        // samples at all. record is false, so this path leaves no resolved values in the context
        // and writes nothing to extractedData.
        if (Negate)
        {
            return !evidence.Any(sample => Passes(context, sample, record: false));
        }

        // The first passing sample, in the context's order, wins; later samples are not tested.
        foreach (var sample in evidence)
        {
            if (Passes(context, sample, record: true))
            {
                // Example key: Source 'score' with Region 'left' gives 'evidence.score.left', and
                // without a region 'evidence.score'. An existing entry under that key is
                // overwritten.
                var key = string.IsNullOrEmpty(Region) ? $"evidence.{Source}" : $"evidence.{Source}.{Region}";
                var outputValue = sample.Value;

                // Use fuzzy-resolved value for FuzzyAnyOf extractions
                if (Operator == EvidenceOperator.FuzzyAnyOf && context.TryGetResolvedValue(Source, out var resolvedFuzzy))
                {
                    // Only FuzzyAnyOf substitutes the resolved text; FuzzyAnyOfCatalog still
                    // outputs the raw sample value.
                    outputValue = resolvedFuzzy;
                }

                extractedData[key] = outputValue;

                return true;
            }
        }

        // With no samples, or none passing, a non-negated requirement is unsatisfied.
        return false;
    }
    /// <summary>
    /// Tests one sample against the operator. record decides whether the fuzzy operators write
    /// their resolution into the context, where IsSatisfied reads it back by Source.
    /// </summary>
    private bool Passes(IEvidenceContext context, EvidenceSample sample, bool record)
    {
        switch (Operator)
        {
            case EvidenceOperator.FuzzyAnyOf:
                // Without a threshold the fuzzy operators never match.
                if (Value == null || !FuzzyThreshold.HasValue)
                {
                    return false;
                }

                // Variants are split on every call. The best similarity at or above the threshold
                // wins, and an equal score keeps the earlier variant: with threshold 80 and scores
                // 78, 85, 85, the second variant is chosen.
                string[] variants = Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                string? matched = null;
                int bestScore = -1;
                foreach (var variant in variants)
                {
                    int score = OcrText.Similarity(sample.Value, variant);
                    if (score >= FuzzyThreshold.Value && score > bestScore)
                    {
                        bestScore = score;
                        matched = variant;
                    }
                }

                if (matched == null)
                {
                    return false;
                }

                if (record)
                {
                    // Stores the chosen variant under Source, which IsSatisfied later reads
                    // through TryGetResolvedValue.
                    context.TryRecordResolvedValue(Source, matched);
                }
                return true;
            case EvidenceOperator.FuzzyAnyOfCatalog:
                // The catalog is named by ValueRef; Value only supplies AllowedIds.
                if (ValueRef == null || !FuzzyThreshold.HasValue)
                {
                    return false;
                }

                if (!context.TryResolveCatalogFuzzy(sample.Value, ValueRef, FuzzyThreshold.Value, out var resolvedId, out var telemetry, AllowedIds))
                {
                    return false;
                }

                // Variant tags are recorded only when the id itself was recorded, under
                // VariantKey(Source), e.g. 'score#variant'.
                if (record && context.TryRecordResolvedValue(Source, resolvedId))
                {
                    // Record the catalog entry's variant tags alongside the resolved id.
                    if (telemetry?.Variant is { Length: > 0 } variantTags)
                    {
                        context.TryRecordResolvedValue(CompiledDataExtraction.VariantKey(Source), variantTags);
                    }
                }

                return true;
            default:
                // Text operators compare ordinally and ignore case. An empty Value makes Contains,
                // StartsWith and EndsWith match every sample. Exists, Absent and any other
                // operator reaching here give false.
                bool operatorMatched = Operator switch
                {
                    EvidenceOperator.Equals => string.Equals(sample.Value, Value, StringComparison.OrdinalIgnoreCase),
                    EvidenceOperator.Contains => sample.Value.Contains(Value ?? "", StringComparison.OrdinalIgnoreCase),
                    EvidenceOperator.StartsWith => sample.Value.StartsWith(Value ?? "", StringComparison.OrdinalIgnoreCase),
                    EvidenceOperator.EndsWith => sample.Value.EndsWith(Value ?? "", StringComparison.OrdinalIgnoreCase),
                    // A requirement pattern sees the same folded text a Pattern extractor sees.
                    EvidenceOperator.Matches => Pattern?.IsMatch(OcrText.FoldDiacritics(sample.Value)) ?? false,
                    EvidenceOperator.AnyOf => KeywordSet != null && KeywordSet.Count > 0 &&
                                              KeywordSet.Any(k => OcrText.Compact(sample.Value).Contains(k, StringComparison.Ordinal)),
                    EvidenceOperator.AtScoreLimit => IsAtScoreLimit(context, sample.Value),
                    _ => false
                };

                return operatorMatched;
        }
    }
}

/// <summary>
/// Compiled data extraction with pre-compiled regex and type-aware parsing.
/// </summary>
public sealed class CompiledDataExtraction
{
    /// <summary>
    /// Used when no fuzzyThreshold is given.
    /// </summary>
    public const int DefaultFuzzyThreshold = 75;

    public string Source { get; }
    /// <summary>
    /// Additional lower-cased source keys; empty when none were given.
    /// </summary>
    public ImmutableArray<string> AlternativeSources { get; }

    public System.Text.RegularExpressions.Regex? Pattern { get; }
    public Func<string, object?>? Transform { get; }
    public object? Default { get; }
    public bool Required { get; }
    public IReadOnlyDictionary<string, string>? ValueMap { get; }

    /// <summary>
    /// After the exact and compact <see cref="ValueMap"/> lookups fail, try fuzzy matching
    /// against the map's keys.
    /// </summary>
    public bool FuzzyMatch { get; }
    /// <summary>Similarity threshold (0-100) used when <see cref="FuzzyMatch"/> is enabled.</summary>
    public int FuzzyThreshold { get; }

    /// <summary>
    /// Fixed value configured for this extraction, or null.
    /// </summary>
    public string? FixedValue { get; }

    /// <summary>Source key under which catalog-fuzzy extractions record the matched variant.</summary>
    public static string VariantKey(string sourceKey) => sourceKey + "#variant";


    /// <summary>Data key holding a fuzzy catalog extraction's variant (value key + "_variant").</summary>
    public static string VariantOutputKey(string outputKey) => outputKey + "_variant";
    /// <summary>
    /// Catalog key the extraction's value is resolved through, or null.
    /// </summary>
    public string? CatalogRef { get; }
    /// <summary>
    /// Allowed ids for <see cref="CatalogRef"/>; null means every id of the catalog.
    /// </summary>
    public IReadOnlySet<string>? CatalogIds { get; }
    /// <summary>Fuzzy threshold (0-100) for catalog resolution.</summary>
    public int CatalogThreshold { get; }
    /// <summary>True when the extraction resolves through <see cref="CatalogRef"/>.</summary>
    public bool ResolvesThroughCatalog => CatalogRef != null;

    /// <summary>Whether <paramref name="id"/> is permitted by <see cref="CatalogIds"/> (all ids when unset).</summary>
    public bool AllowsCatalogId(string id) => CatalogIds == null || CatalogIds.Contains(id);

    /// <summary>
    /// Normalizes its inputs once. Catalog ids and value-map keys become case-insensitive, sources
    /// are lower-cased, and thresholds are clamped to 0..100, with the catalog threshold defaulting
    /// to 80 and the fuzzy one to DefaultFuzzyThreshold.
    /// </summary>
    public CompiledDataExtraction(
        string source,
        string pattern,
        TransformType? transformType,
        string? defaultValue,
        bool required,
        Dictionary<string, string>? valueMap = null,
        IEnumerable<string>? alternativeSources = null,
        bool fuzzyMatch = false,
        int? fuzzyThreshold = null,
        string? fixedValue = null,
        string? catalogRef = null,
        string? catalogIds = null,
        int? catalogThreshold = null)
    {
        CatalogRef = string.IsNullOrWhiteSpace(catalogRef) ? null : catalogRef.Trim();
        CatalogIds = string.IsNullOrWhiteSpace(catalogIds)
            ? null
            : catalogIds.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToImmutableHashSet(StringComparer.OrdinalIgnoreCase);
        CatalogThreshold = Math.Clamp(catalogThreshold ?? 80, 0, 100);
        FixedValue = fixedValue;
        Source = source.ToLowerInvariant();
        AlternativeSources = alternativeSources != null
            ? [.. alternativeSources.Select(s => s.ToLowerInvariant())]
            : ImmutableArray<string>.Empty;
        Required = required;
        // The map is copied with a case-insensitive comparer, so the exact lookup in Extract
        // already ignores case.
        ValueMap = valueMap != null
            ? valueMap.ToImmutableDictionary(StringComparer.OrdinalIgnoreCase)
            : null;
        FuzzyMatch = fuzzyMatch;
        FuzzyThreshold = Math.Clamp(fuzzyThreshold ?? DefaultFuzzyThreshold, 0, 100);

        // An invalid pattern leaves Pattern null, which Extract treats as having no pattern; a
        // required counting extraction then fails.
        if (!string.IsNullOrEmpty(pattern))
        {
            try
            {
                Pattern = new System.Text.RegularExpressions.Regex(
                    pattern,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.Compiled
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            }
            catch
            {
                Pattern = null;
            }
        }

        // Count skips CreateTransform, so a defaultValue given with Count is ignored and Default
        // stays null.
        IsCount = transformType == TransformType.Count;
        if (IsCount)
        {
            Transform = null;
            Default = null;
            return;
        }

        (Transform, Default) = CreateTransform(transformType, defaultValue);
    }

    /// <summary>
    /// True for a counting extraction: no value transform; the extraction yields the
    /// number of pattern matches in the input.
    /// </summary>
    public bool IsCount { get; }

    /// <summary>
    /// Whether this extraction's pattern matches <paramref name="input"/> (false when it
    /// has no pattern).
    /// </summary>
    public bool PatternMatches(string input) => Pattern != null && Pattern.IsMatch(OcrText.FoldDiacritics(input));

    /// <summary>
    /// Leading or trailing whitespace and exponents are not allowed: ' 42' and '1e3' fail, while
    /// '-1,234.5' parses as a double with the invariant culture.
    /// </summary>
    private const NumberStyles ParseStyles =
        NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands;

    private static (Func<string, object?>? transform, object? @default) CreateTransform(TransformType? type, string? defaultValue)
    {
        // Text transforms are applied to the default too, so the default has the same shape as the
        // transformed output. An unknown or null type keeps the raw default string and sets no
        // transform.
        return type switch
        {
            TransformType.Uppercase => (s => s.ToUpperInvariant(), defaultValue?.ToUpperInvariant()),
            TransformType.Lowercase => (s => s.ToLowerInvariant(), defaultValue?.ToLowerInvariant()),
            TransformType.Trim => (s => s.Trim(), defaultValue?.Trim()),
            TransformType.Number => CreateNumberTransform(defaultValue),
            TransformType.Int => CreateIntTransform(defaultValue),
            TransformType.Float => CreateFloatTransform(defaultValue),
            TransformType.Boolean => CreateBooleanTransform(defaultValue),
            _ => (null, defaultValue)
        };
    }

    private static (Func<string, object?> transform, object? @default) CreateNumberTransform(string? defaultValue)
    {
        object? parsedDefault = null;
        // An unparsable default becomes null rather than an error, e.g. 'n/a' gives no default.
        if (!string.IsNullOrEmpty(defaultValue) && double.TryParse(defaultValue, ParseStyles, CultureInfo.InvariantCulture, out var d))
        {
            parsedDefault = d;
        }

        // The closure returns a boxed double, or null, which Extract takes as a failed parse.
        return (s => double.TryParse(s, ParseStyles, CultureInfo.InvariantCulture, out var d) ? d : (object?)null, parsedDefault);
    }

    private static (Func<string, object?> transform, object? @default) CreateIntTransform(string? defaultValue)
    {
        object? parsedDefault = null;
        if (!string.IsNullOrEmpty(defaultValue) && int.TryParse(defaultValue, ParseStyles, CultureInfo.InvariantCulture, out var i))
        {
            parsedDefault = i;
        }

        // Thousands separators are accepted, e.g. '1,234' becomes 1234. Text outside the int range
        // yields null.
        return (s => int.TryParse(s, ParseStyles, CultureInfo.InvariantCulture, out var i) ? i : (object?)null, parsedDefault);
    }

    private static (Func<string, object?> transform, object? @default) CreateFloatTransform(string? defaultValue)
    {
        object? parsedDefault = null;
        if (!string.IsNullOrEmpty(defaultValue) && float.TryParse(defaultValue, ParseStyles, CultureInfo.InvariantCulture, out var f))
        {
            parsedDefault = f;
        }

        return (s => float.TryParse(s, ParseStyles, CultureInfo.InvariantCulture, out var f) ? f : (object?)null, parsedDefault);
    }

    private static (Func<string, object?> transform, object? @default) CreateBooleanTransform(string? defaultValue)
    {
        object? parsedDefault = null;
        if (!string.IsNullOrEmpty(defaultValue))
        {
            // A default outside ParseBoolean's word list becomes a null default.
            parsedDefault = ParseBoolean(defaultValue);
        }

        return (s => ParseBoolean(s), parsedDefault);
    }

    private static bool TryMapCompact(IReadOnlyDictionary<string, string> map, string value, out string mapped)
    {
        // Compares lower-cased letters and digits only, so 'Win!' and 'WIN' both compact to 'win',
        // and a value with no letters or digits never maps. The first key, in the map's
        // enumeration order, that compacts the same wins.
        var compact = CompactAlphanumeric(value);
        if (compact.Length == 0)
        {
            mapped = null!;
            return false;
        }

        foreach (var kvp in map)
        {
            if (CompactAlphanumeric(kvp.Key) == compact)
            {
                mapped = kvp.Value;
                return true;
            }
        }

        mapped = null!;
        return false;
    }

    private static bool TryMapFuzzy(IReadOnlyDictionary<string, string> map, string value, int threshold, out string mapped)
    {
        mapped = null!;
        if (string.IsNullOrWhiteSpace(value) || map.Count == 0)
        {
            return false;
        }

        var keys = map.Keys.ToList();
        var candidates = new List<string> { value.Trim() };
        // Candidates are the whole trimmed value followed by each whitespace-separated word:
        // 'Ranked Victory' tries 'Ranked Victory', 'Ranked', then 'Victory'. The highest score
        // among them wins, and a tie keeps the earlier candidate.
        candidates.AddRange(value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        string? bestKey = null;
        int bestScore = -1;
        foreach (var candidate in candidates)
        {
            var (key, score) = StringSimilarity.FuzzyBest(candidate, keys);
            if (key != null && score > bestScore)
            {
                bestScore = score;
                bestKey = key;
            }
        }

        // The threshold is checked only against the overall best, so one word scoring above it is
        // enough.
        if (bestKey == null || bestScore < threshold)
        {
            return false;
        }

        mapped = map[bestKey];
        return true;
    }

    private static string CompactAlphanumeric(string value)
    {
        return new string(value.Trim().ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

    private static bool? ParseBoolean(string value)
    {
        // Matching ignores case. Anything else, including text with surrounding spaces, yields
        // null, which the Boolean transform reports as a failed parse.
        return value.ToLowerInvariant() switch
        {
            "true" or "yes" or "win" or "on" or "victory" or "1" => true,
            "false" or "no" or "loss" or "off" or "defeat" or "0" => false,
            _ => null
        };
    }

    // Extraction for data policies.
    public (bool success, object? value) Extract(string input)
    {
        // Steps run in a fixed order: pattern capture, then transform with the default as
        // fallback, then value-map lookup.
        string valueStr = input;
        string foldedInput = Pattern is not null
            ? OcrText.FoldDiacritics(input)
            : input; // only fold when a pattern will match against it
        if (IsCount)
        {
            // Counting returns the number of matches in the folded input, which can be 0. Without
            // a pattern it succeeds only when not required, and then with a null value.
            return Pattern is null ? (!Required, Default) : (true, Pattern.Matches(foldedInput).Count);
        }

        if (Pattern != null)
        {
            var match = Pattern.Match(foldedInput);
            // A failed match returns the default directly; no transform or value map is applied to
            // it.
            if (!match.Success) return Required ? (false, null) : (true, Default);
            // The first capture group is used when the pattern has one, otherwise the whole match.
            // A group that took no part in the match gives an empty string.
            valueStr = match.Groups.Count > 1 ? match.Groups[1].Value : match.Value;
        }
        object? val = valueStr;
        if (Transform != null)
        {
            val = Transform(valueStr);
            // A failed transform fails a required extraction; otherwise the parsed default takes
            // its place, and that default may itself be null.
            if (val == null && Required) return (false, null);
            val ??= Default;
        }

        // Mapping applies only to string results, so numeric and boolean transforms skip it.
        // Lookups go exact (ignoring case), then compact, then fuzzy if enabled, and an unmapped
        // string passes through unchanged.
        if (ValueMap != null && val is string s)
        {
            if (ValueMap.TryGetValue(s, out var mapped) || TryMapCompact(ValueMap, s, out mapped) || (FuzzyMatch && TryMapFuzzy(ValueMap, s, FuzzyThreshold, out mapped)))
            {
                val = mapped;
            }
        }

        return (true, val);
    }
}
