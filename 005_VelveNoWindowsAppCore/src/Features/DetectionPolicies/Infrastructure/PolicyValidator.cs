/*
 * Checks a decoded detection policy against its own guard values, fixed hard ceilings and a range
 * of structural rules, and reports the outcome as a single success or failure result. Validate
 * runs the checks in a fixed order: size, schema version, version strings, guards, keywords,
 * patterns, ROI sets, semantic-event references, rules and defaults. Each private check appends
 * human-readable messages to one shared violations list. Some checks also return false, which ends
 * validation at once with a specific failure kind. Any messages still in the list at the end fail
 * the policy as malformed data.
 */
namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.Core.Domain.Constants;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Validates DetectionPolicy JSON against schema and guard limits.
/// </summary>
public sealed class PolicyValidator : IContentValidator<DetectionPolicyJson>
{
    private ILogger<PolicyValidator> logger;
    /// <summary>
    /// Supplies the accepted schema version range; when the constructor gets no options, a default
    /// instance is used.
    /// </summary>
    private readonly PolicyValidatorOptions _options;
    
    // Hard limits that cannot be exceeded without code changes
    private const int HardMaxRegexes = 500;
    private const int HardMaxRegexLength = 1000;
    private const int HardMaxKeywordsTotal = 50_000;
    private const int HardMaxRoiRegions = 100;
    private const int HardMaxJsonSize = 5 * 1024 * 1024; // 5MB max policy size
    // Upper bound for a trigger evidence's seen_within_ms window.
    private const int MaxSeenWithinMs = 60000;
    
    /// <summary>
    /// Options are optional, so callers that only pass a logger still get a usable validator with
    /// default schema bounds.
    /// </summary>
    public PolicyValidator(ILogger<PolicyValidator> logger, PolicyValidatorOptions? options = null)
    {
        this.logger = logger;
        _options = options ?? new PolicyValidatorOptions();
    }
    
    /// <summary>
    /// Passes no byte count, so the size check in the two-argument overload is skipped entirely.
    /// </summary>
    public ContentValidationResult Validate(DetectionPolicyJson policy)
    {
        return Validate(policy, null);
    }

    /// <summary>Validates the decoded policy against the size the caller captured from its source, since the decoded
    /// object no longer knows how many bytes it arrived in.</summary>
    public ContentValidationResult Validate(DetectionPolicyJson policy, int? jsonSizeBytes)
    {
        // Shared by every check below; some checks only append here and let the final count
        // decide, others also return false to stop validation early.
        var violations = new List<string>();

        // Metadata that carries unmodeled keys means a producer wrote fields PolicyMetadata does not map.
        if (policy.Metadata?.ExtensionData is { Count: > 0 } metadataExtension)
        {
            // Unknown metadata keys are only logged; they never add a violation or change the
            // result.
            logger.LogWarning(
                "Policy metadata carries unmodeled keys: {Keys} (PolicyMetadata defines content_hash_sha256/signed_at/signature/author/rollout_percentage/rollout_cohort/expires_at/notes/changelog/tags/game_id/game_name/updated_at/description/validation_hash)",
                string.Join(", ", metadataExtension.Keys));
        }

        // Check size limits
        if (jsonSizeBytes is int size)
        {
            // The limit comes from the policy's own guards, not from the hard-limit constants. For
            // example, with MaxJsonSizeBytes 1,000,000 and a captured size of 1,200,000,
            // validation stops here.
            var maxSize = policy.Guards.MaxJsonSizeBytes;
            if (size > maxSize)
            {
                // Returns before the schema or any later check runs, so a too-large policy reports
                // only this one message.
                return ContentValidationResult.Failure(
                    $"Policy size {size} bytes exceeds limit {maxSize}",
                    ContentValidationFailureKind.ResourceLimit);
            }
        }
        
        // Check schema version
        if (policy.SchemaVersion < _options.MinSchemaVersion || policy.SchemaVersion > _options.MaxSchemaVersion)
        {
            // Both bounds are inclusive: with a range of 1 to 3, versions 1, 2 and 3 pass and 0 or
            // 4 fail.
            return ContentValidationResult.Failure(
                $"Schema version {policy.SchemaVersion} not supported (expected {_options.MinSchemaVersion}-{_options.MaxSchemaVersion})",
                ContentValidationFailureKind.SchemaIncompatible);
        }
        
        // Validate policy version format
        if (string.IsNullOrWhiteSpace(policy.PolicyVersion))
        {
            // Null, empty or whitespace-only versions land here, so the semver check below never
            // sees them.
            violations.Add("Policy version is required");
        }
        else if (!IsValidSemanticVersion(policy.PolicyVersion))
        {
            // Non-empty values that are not in X.Y.Z form, such as "1.2", are recorded but do not
            // stop the remaining checks.
            violations.Add($"Invalid policy version format: {policy.PolicyVersion}");
        }
        
        // Validate strategy version constraints
        if (!string.IsNullOrEmpty(policy.MinStrategyVersion) && !IsValidSemanticVersion(policy.MinStrategyVersion))
        {
            // Strategy bounds are optional; an empty or null value skips the format check, unlike
            // PolicyVersion.
            violations.Add($"Invalid min strategy version: {policy.MinStrategyVersion}");
        }
        if (!string.IsNullOrEmpty(policy.MaxStrategyVersion) && !IsValidSemanticVersion(policy.MaxStrategyVersion))
        {
            violations.Add($"Invalid max strategy version: {policy.MaxStrategyVersion}");
        }
        
        // Validate guards within hard limits
        if (!ValidateGuards(policy.Guards, violations))
        {
            // Only a guard above a hard ceiling returns false here. Out-of-range timeouts are just
            // recorded and fail the policy at the final count instead.
            return ContentValidationResult.Failure(
                "Guard limits exceeded",
                ContentValidationFailureKind.GuardViolation);
        }
        
        // Validate keywords
        var keywordCategories = ConvertKeywordSets(policy.Keywords);
        // The keyword map is first flattened to category-to-values lists. A false result here
        // means the total keyword count exceeded MaxTotalKeywords.
        if (!ValidateKeywords(keywordCategories, policy.Guards, violations))
        {
            return ContentValidationResult.Failure(
                "Keyword validation failed",
                ContentValidationFailureKind.ResourceLimit);
        }
        
        // Validate patterns
        var patternCategories = ConvertPatternSets(policy.Patterns);
        // A false result means the number of compiled patterns exceeded MaxRegexes. Individual bad
        // patterns are only recorded and fail the policy later.
        if (!ValidatePatterns(patternCategories, policy.Guards, violations))
        {
            return ContentValidationResult.Failure(
                "Pattern validation failed",
                ContentValidationFailureKind.MalformedData);
        }
        
        // Runs after the guards are confirmed under the hard ceilings, so MaxRoiRegions used
        // inside is at most 100.
        if (!ValidateRoiSets(policy.RoiSets, policy.Guards, violations))
        {
            return ContentValidationResult.Failure(
                "ROI validation failed",
                ContentValidationFailureKind.MalformedData);
        }

        // A trigger that names an ROI set no declared set carries as its set_id can never be satisfied.
        ValidateSemanticEventReferences(policy, violations);

        // Validate rules and defaults
        ValidateRules(policy.Rules, violations);
        // Rules and defaults only append messages; they never stop validation on their own.
        ValidateDefaults(policy.Defaults, violations);
        
        // Reached only if no early return fired. Every leftover message, whichever check added it,
        // is reported under the MalformedData kind.
        if (violations.Count > 0)
        {
            // The log shows at most the first five messages, while the count covers all of them.
            logger.LogWarning("Policy validation failed with {Count} violations: {Violations}", 
                violations.Count, string.Join(", ", violations.Take(5)));
            return ContentValidationResult.Failure(
                $"Policy validation failed: {violations.Count} violations",
                ContentValidationFailureKind.MalformedData);
        }
        
        return ContentValidationResult.Success();
    }
    
    /// <summary>
    /// Returns the same bounds the schema version check in Validate applies.
    /// </summary>
    public (int MinSchemaVersion, int MaxSchemaVersion) GetSupportedSchemaRange()
    {
        return (_options.MinSchemaVersion, _options.MaxSchemaVersion);
    }
    
    /// <summary>
    /// Checks only that the string is in semantic version form. For example, "2.0.0" returns true
    /// without being compared to any range.
    /// </summary>
    public bool IsVersionCompatible(string version)
    {
        if (!IsValidSemanticVersion(version))
        {
            return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// The four hard-limit checks run in order and return at the first breach, so a policy
    /// exceeding two ceilings reports only the first one.
    /// </summary>
    private bool ValidateGuards(PolicyGuards guards, List<string> violations)
    {
        // Cannot exceed hard limits
        if (guards.MaxRegexes > HardMaxRegexes)
        {
            violations.Add($"MaxRegexes {guards.MaxRegexes} exceeds hard limit {HardMaxRegexes}");
            return false;
        }
        
        if (guards.MaxRegexLength > HardMaxRegexLength)
        {
            violations.Add($"MaxRegexLength {guards.MaxRegexLength} exceeds hard limit {HardMaxRegexLength}");
            return false;
        }
        
        if (guards.MaxTotalKeywords > HardMaxKeywordsTotal)
        {
            violations.Add($"MaxTotalKeywords {guards.MaxTotalKeywords} exceeds hard limit {HardMaxKeywordsTotal}");
            return false;
        }
        
        if (guards.MaxRoiRegions > HardMaxRoiRegions)
        {
            violations.Add($"MaxRoiRegions {guards.MaxRoiRegions} exceeds hard limit {HardMaxRoiRegions}");
            return false;
        }
        
        // Validate timeout limits
        if (guards.OcrTimeoutMs <= 0 || guards.OcrTimeoutMs > 5000)
        {
            // Timeout breaches add a message but leave the return value true, so Validate
            // continues and fails at the final count.
            violations.Add("OcrTimeoutMs must be between 1-5000ms");
        }
        
        if (guards.RegexTimeoutMs <= 0 || guards.RegexTimeoutMs > 1000)
        {
            violations.Add("RegexTimeoutMs must be between 1-1000ms");
        }
        
        return true;
    }
    
    private bool ValidateKeywords(Dictionary<string, List<string>>? keywords, PolicyGuards guards, List<string> violations)
    {
        // A policy without keywords passes this step untouched.
        if (keywords == null) return true;
        
        int totalKeywords = 0;
        
        foreach (var (category, values) in keywords)
        {
            // A misnamed category is recorded, but its keywords are still counted and checked
            // below.
            if (!DetectionCategories.IsReserved(category) && !category.StartsWith("custom_"))
            {
                violations.Add($"Keyword category '{category}' should be reserved or start with 'custom_'");
            }
            
            // Check category limit
            if (values.Count > guards.MaxKeywordsPerCategory)
            {
                // The per-category limit is recorded but does not return false; only the overall
                // total below does.
                violations.Add($"Category '{category}' has {values.Count} keywords, exceeds limit {guards.MaxKeywordsPerCategory}");
            }
            
            // Every category counts toward the total, including ones already flagged for naming or
            // size.
            totalKeywords += values.Count;
            
            // Validate keyword content
            foreach (var keyword in values)
            {
                if (string.IsNullOrWhiteSpace(keyword))
                {
                    violations.Add($"Empty keyword in category '{category}'");
                }
                else if (keyword.Length > 200)
                {
                    // Because the length here is above 200, taking the first 50 characters for the
                    // message cannot run past the end of the string.
                    violations.Add($"Keyword too long in category '{category}': {keyword.Substring(0, 50)}...");
                }
            }
        }
        
        // This is the only keyword condition that makes Validate stop early with a ResourceLimit
        // failure.
        if (totalKeywords > guards.MaxTotalKeywords)
        {
            violations.Add($"Total keywords {totalKeywords} exceeds limit {guards.MaxTotalKeywords}");
            return false;
        }
        
        return true;
    }
    
    private bool ValidatePatterns(Dictionary<string, List<string>>? patterns, PolicyGuards guards, List<string> violations)
    {
        if (patterns == null) return true;
        
        int totalPatterns = 0;
        // Every test construction below uses the policy's own RegexTimeoutMs as its match timeout.
        var timeout = TimeSpan.FromMilliseconds(guards.RegexTimeoutMs);
        
        foreach (var (category, values) in patterns)
        {
            foreach (var pattern in values)
            {
                if (string.IsNullOrWhiteSpace(pattern))
                {
                    violations.Add($"Empty pattern in category '{category}'");
                    // Empty patterns are skipped without being counted toward MaxRegexes.
                    continue;
                }
                
                if (pattern.Length > guards.MaxRegexLength)
                {
                    // Math.Min keeps the excerpt within the string. The pattern is skipped and not
                    // counted toward MaxRegexes.
                    violations.Add($"Pattern in category '{category}' exceeds length limit: {pattern.Substring(0, Math.Min(50, pattern.Length))}...");
                    continue;
                }
                
                // Check leading/trailing wildcards
                if (!guards.RegexAllowLeadingWildcard && pattern.StartsWith(".*"))
                {
                    // Only a literal ".*" prefix is detected; the pattern still goes on to the
                    // compile test and can be counted.
                    violations.Add($"Leading wildcard not allowed in pattern: {pattern}");
                }
                
                if (!guards.RegexAllowTrailingWildcard && pattern.EndsWith(".*"))
                {
                    violations.Add($"Trailing wildcard not allowed in pattern: {pattern}");
                }
                
                // Validate regex compilation with timeout
                try
                {
                    var options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;
                    // Construction parses the pattern and throws on bad syntax; the instance is
                    // discarded, and only patterns that parse are counted.
                    _ = new Regex(pattern, options, timeout);
                    totalPatterns++;
                }
                catch (ArgumentException ex)
                {
                    // Regex construction reports syntax errors as ArgumentException, so the
                    // parser's message is put straight into the violation.
                    violations.Add($"Invalid regex pattern in category '{category}': {ex.Message}");
                }
            }
        }
        
        // The total counts only patterns that compiled; empty, overlong and unparseable ones are
        // excluded. For example, with MaxRegexes 2, three valid patterns fail here.
        if (totalPatterns > guards.MaxRegexes)
        {
            violations.Add($"Total patterns {totalPatterns} exceeds limit {guards.MaxRegexes}");
            return false;
        }
        
        return true;
    }
    
    private bool ValidateRoiSets(Dictionary<string, RoiSet>? roiSets, PolicyGuards guards, List<string> violations)
    {
        if (roiSets == null) return true;
        
        // Only some checks set this flag. Duplicate IDs, phase overflow and bad min confidence are
        // recorded without it and fail the policy only at the final count.
        bool hasViolations = false;
        // Phase counts span every set in the policy, not one set at a time.
        var phaseCounts = new Dictionary<string, int>();
        
        foreach (var (name, set) in roiSets)
        {
            // Check region count
            if (set.Regions.Count > guards.MaxRoiRegions)
            {
                violations.Add($"ROI set '{set.RoiSetId}' has {set.Regions.Count} regions, exceeds limit {guards.MaxRoiRegions}");
                hasViolations = true;
            }
            
            // Count by phase
            if (set.Phase != null)
            {
                // TryGetValue leaves count at 0 for a phase not yet seen. With MaxRoiSetsPerPhase
                // 2, the third set in a phase adds a message, and so does each one after it.
                phaseCounts.TryGetValue(set.Phase, out int count);
                phaseCounts[set.Phase] = count + 1;
                
                if (phaseCounts[set.Phase] > guards.MaxRoiSetsPerPhase)
                {
                    violations.Add($"Phase '{set.Phase}' has too many ROI sets");
                }
            }
            
            // Validate individual regions
            var ids = new HashSet<string>();
            // IDs are tracked per set, so the same ID in two different sets is not flagged here.
            foreach (var region in set.Regions)
            {
                if (!ids.Add(region.Id))
                {
                    violations.Add($"Duplicate ROI ID '{region.Id}' in set '{set.RoiSetId}'");
                }
                
                // Bounds checking
                if (region.X < 0 || region.X > 1)
                {
                    // Coordinates are fractions of the frame, so X and Y must fall between 0 and 1
                    // inclusive.
                    violations.Add($"ROI '{region.Id}' X coordinate {region.X} out of bounds [0,1]");
                    hasViolations = true;
                }
                if (region.Y < 0 || region.Y > 1)
                {
                    violations.Add($"ROI '{region.Id}' Y coordinate {region.Y} out of bounds [0,1]");
                    hasViolations = true;
                }
                if (region.Width <= 0 || region.Width > 1)
                {
                    violations.Add($"ROI '{region.Id}' width {region.Width} invalid");
                    hasViolations = true;
                }
                if (region.Height <= 0 || region.Height > 1)
                {
                    violations.Add($"ROI '{region.Id}' height {region.Height} invalid");
                    hasViolations = true;
                }
                // Width and height are checked together with position. For example, X 0.8 with
                // width 0.3 reaches 1.1 and fails, even though each value is in range on its own.
                if (region.X + region.Width > 1)
                {
                    violations.Add($"ROI '{region.Id}' overflows frame horizontally");
                    hasViolations = true;
                }
                if (region.Y + region.Height > 1)
                {
                    violations.Add($"ROI '{region.Id}' overflows frame vertically");
                    hasViolations = true;
                }
                
                // A null MinConfidence matches neither bound and passes.
                if (region.MinConfidence is < 0 or > 1)
                {
                    violations.Add($"ROI '{region.Id}' min confidence {region.MinConfidence} out of bounds [0,1]");
                }
                
                // A null ReadEvery passes this check. Set values must be from 1 to 5.
                if (region.ReadEvery is < 1 or > 5)
                {
                    violations.Add($"ROI '{region.Id}' read_every {region.ReadEvery} out of bounds [1,5]");
                    hasViolations = true;
                }
                
                // Multiline left null counts as not true, so TallestLine true needs an explicit
                // multiline value of true.
                if (region.TallestLine == true && region.Multiline != true)
                {
                    violations.Add($"ROI '{region.Id}' tallest_line needs multiline: true");
                    hasViolations = true;
                }

                if (region.ReadIf is RegionReadIf readIf)
                {
                    // The gate region is looked up by exact, case-sensitive ID across every set in
                    // the policy, not only the current one.
                    var others = roiSets.Values.SelectMany(s => s.Regions)
                        .Where(r => string.Equals(r.Id, readIf.Region, StringComparison.Ordinal))
                        .ToList();
                    bool hasValueRef = !string.IsNullOrWhiteSpace(readIf.ValueRef);
                    bool hasMatches = !string.IsNullOrEmpty(readIf.Matches);

                    // Fails both when no region has that ID and when a region names itself as its
                    // own gate.
                    if (others.Count == 0 || string.Equals(readIf.Region, region.Id, StringComparison.Ordinal))
                    {
                        violations.Add($"ROI '{region.Id}' read_if names '{readIf.Region}', which is not another region of the policy");
                        hasViolations = true;
                    }
                    else if (others.Any(g => g.ReadIf is not null || (g.ReadEvery ?? 1) != 1 || g.ReadWhenLobbyType is not null))
                    {
                        // Each region with the gate's ID must itself have no read_if, no lobby
                        // gate, and a ReadEvery of 1, where null counts as 1.
                        violations.Add($"ROI '{region.Id}' read_if gate '{readIf.Region}' must be read every tick and ungated");
                        hasViolations = true;
                    }

                    // A value without a valueRef is flagged here, whichever branch the exclusive
                    // check below takes.
                    if (!string.IsNullOrWhiteSpace(readIf.Value) && !hasValueRef)
                    {
                        violations.Add($"ROI '{region.Id}' read_if value (catalog ids) needs a valueRef");
                        hasViolations = true;
                    }
                    // A null phase list is treated as empty, and each named phase must parse
                    // through PolicyPhaseMapper.
                    foreach (var phase in readIf.Phases ?? [])
                    {
                        if (!PolicyPhaseMapper.TryParse(phase, out _))
                        {
                            violations.Add($"ROI '{region.Id}' read_if names unknown phase '{phase}'");
                            hasViolations = true;
                        }
                    }

                    // True when both or neither are given. For example, valueRef "catalog.maps"
                    // together with matches "^A" fails, and so does a read_if with neither.
                    if (hasValueRef == hasMatches)
                    {
                        violations.Add($"ROI '{region.Id}' read_if needs exactly one of valueRef (+ fuzzy_threshold) or matches");
                        hasViolations = true;
                    }
                    else
                    {
                        // With a valueRef, the fuzzy threshold must be present and between 1 and
                        // 100 inclusive.
                        if (hasValueRef
                            && (readIf.FuzzyThreshold is null or < 1 or > HardMaxRoiRegions))
                        {
                            violations.Add($"ROI '{region.Id}' read_if valueRef needs a fuzzy_threshold in [1,100]");
                            hasViolations = true;
                        }
                        if (hasMatches)
                        {
                            try
                            {
                                // Uses a fixed 100 ms timeout and no options, so this test is
                                // case-sensitive, unlike the policy patterns tested with
                                // IgnoreCase.
                                _ = new Regex(readIf.Matches!, RegexOptions.None, TimeSpan.FromMilliseconds(100));
                            }
                            catch (ArgumentException ex)
                            {
                                violations.Add($"ROI '{region.Id}' read_if regex is invalid: {ex.Message}");
                                hasViolations = true;
                            }
                        }
                    }
                }

                if (region.ReadWhenLobbyType is { } lobbyGate)
                {
                    // An empty list is an error; only leaving the property out means no lobby
                    // restriction.
                    if (lobbyGate.Count == 0)
                    {
                        violations.Add(
                            $"ROI '{region.Id}' read_when_lobby_type is empty (leave it out to read in every lobby)");
                        hasViolations = true;
                    }
                    foreach (var item in lobbyGate)
                    {
                        // Each entry is trimmed and lowercased before lookup, with null taken as
                        // empty. For example, " Ranked " is checked as "ranked".
                        if (!AnalysisLobbyTypes.All.Contains((item ?? string.Empty).Trim().ToLowerInvariant()))
                        {
                            violations.Add($"ROI '{region.Id}' read_when_lobby_type '{item}' is not a lobby type " +
                                $"({string.Join(", ", AnalysisLobbyTypes.All)})");
                            hasViolations = true;
                        }
                    }
                }
            }
        }
        
        // False only when at least one flagged check fired, which makes Validate stop early with
        // MalformedData.
        return !hasViolations;
    }
    
    /// <summary>
    /// Checks that each semantic event trigger names existing ROI set IDs and known phases, and
    /// that its evidence and extraction settings fit together; it only appends messages.
    /// </summary>
    private static void ValidateSemanticEventReferences(DetectionPolicyJson policy, List<string> violations)
    {
        if (policy.SemanticEvents is not { Count: > 0 })
        {
            return;
        }

        // Set IDs are compared without regard to case, so a trigger naming "HUD" matches a
        // declared "hud".
        var declaredSetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var set in policy.RoiSets?.Values ?? Enumerable.Empty<RoiSet>())
        {
            declaredSetIds.Add(set.RoiSetId);
        }
        if (policy.Rules is not null)
        {
            foreach (var rule in policy.Rules)
            {
                // ROI sets declared inside a rule's apply block also count as declared.
                foreach (var set in rule.Apply.RoiSets?.Values ?? Enumerable.Empty<RoiSet>())
                {
                    declaredSetIds.Add(set.RoiSetId);
                }
            }
        }
        // Builds the list of declared IDs once so that every unresolved-reference message can show
        // it.
        var declared = declaredSetIds.Count > 0
            ? string.Join(", ", declaredSetIds)
            : "none";

        foreach (var definition in policy.SemanticEvents)
        {
            // An index loop is used so that messages can cite each trigger by its position within
            // the event.
            for (var i = 0; i < definition.Triggers.Count; i++)
            {
                var trigger = definition.Triggers[i];
                foreach (var referenced in trigger.RoiSets ?? Enumerable.Empty<string>())
                {
                    if (!declaredSetIds.Contains(referenced))
                    {
                        violations.Add(
                            $"Trigger {i} of event '{definition.EventId}' references roi_set '{referenced}' " +
                            $"which no declared ROI set carries as set_id (declared: {declared})");
                    }
                }

                foreach (var given in trigger.Phases ?? Enumerable.Empty<string>())
                {
                    if (!PolicyPhaseMapper.TryParse(given, out _))
                    {
                        violations.Add($"Trigger {i} of event '{definition.EventId}' names unknown phase '{given}'");
                    }
                }

                foreach (var evidence in trigger.Evidence)
                {
                    // A window is checked only when present; it must be between 1 and 60000 ms, so
                    // 0 or 60001 fails.
                    if (evidence.SeenWithinMs is { } window && window is < 1 or > MaxSeenWithinMs)
                    {
                        violations.Add(
                            $"Trigger {i} of event '{definition.EventId}': seen_within_ms {window} on '{evidence.Source}' " +
                            $"out of bounds [1,{MaxSeenWithinMs}]");
                    }
                    // The value is split on commas, dropping empty and blank entries. For example,
                    // " , " or null gives zero modes and fails.
                    if (evidence.Operator == EvidenceOperator.AtScoreLimit
                        && (evidence.Value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length == 0)
                    {
                        violations.Add(
                            $"Trigger {i} of event '{definition.EventId}': AtScoreLimit on '{evidence.Source}' names no mode in its value");
                    }
                    // A negated evidence may not carry a seen_within_ms window at all.
                    if (evidence.Negate && evidence.SeenWithinMs is not null)
                    {
                        violations.Add(
                            $"Trigger {i} of event '{definition.EventId}': '{evidence.Source}' is negated and seen_within_ms, which a negated evidence never is");
                    }
                }
            }

            // A null Extract map is treated as empty, so events without extractions pass this
            // loop.
            foreach (var (fieldName, extraction) in definition.Extract ?? new Dictionary<string, DataExtraction>())
            {
                // A fixed value conflicts with any of pattern, transform, default, ValueMap or
                // MapValues.
                if (extraction.Value is not null
                    && (extraction.Pattern is not null || extraction.Transform is not null
                        || extraction.Default is not null || extraction.ValueMap is not null
                        || extraction.MapValues is not null))
                {
                    violations.Add(
                        $"Extraction '{fieldName}' of event '{definition.EventId}' has a fixed value and also " +
                        "pattern, transform, default or a value map, which a fixed value never applies");
                }
                // A null or empty pattern is enough to fail for a count transform.
                if (extraction.Transform == TransformType.Count && string.IsNullOrEmpty(extraction.Pattern))
                {
                    violations.Add(
                        $"Extraction '{fieldName}' of event '{definition.EventId}' counts matches but has no pattern");
                }
                if (extraction.Resolve is { } resolve)
                {
                    // Only these four exact strings are accepted; a null ValueRef also fails
                    // because it matches none of them.
                    if (resolve.ValueRef is not ("catalog.maps" or "catalog.modes" or "catalog.playlists" or "catalog.terms"))
                    {
                        violations.Add(
                            $"Extraction '{fieldName}' of event '{definition.EventId}' resolves through " +
                            $"'{resolve.ValueRef}', not catalog.maps, catalog.modes, catalog.playlists or catalog.terms");
                    }
                    // As with read_if, a catalog lookup needs a threshold between 1 and 100
                    // inclusive.
                    if (resolve.FuzzyThreshold is null or < 1 or > HardMaxRoiRegions)
                    {
                        violations.Add(
                            $"Extraction '{fieldName}' of event '{definition.EventId}' resolves through the " +
                            "catalog without a fuzzy_threshold in 1-100");
                    }
                    // A catalog lookup may not be combined with a fixed value, a pattern or a
                    // count transform; this can add a message on top of the fixed-value conflict
                    // above.
                    if (extraction.Value is not null
                        || extraction.Pattern is not null
                        || extraction.Transform == TransformType.Count)
                    {
                        violations.Add(
                            $"Extraction '{fieldName}' of event '{definition.EventId}' resolves through the catalog " +
                            "and also has a fixed value, a pattern or a count, which a catalog id never takes");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Every message here is only recorded, so rule problems fail the policy at the final count
    /// rather than early.
    /// </summary>
    private void ValidateRules(List<PolicyRule> rules, List<string> violations)
    {
        var priorities = new HashSet<int>();
        
        foreach (var rule in rules)
        {
            // Check for duplicate priorities
            if (!priorities.Add(rule.Priority))
            {
                // Priorities must be unique across all rules; the second rule with a given
                // priority is flagged.
                violations.Add($"Duplicate rule priority: {rule.Priority}");
            }
            
            // Check rule conditions
            if (rule.Match.ResolutionMin is not null and <= 0)
            {
                // A null bound skips the check; a set minimum must be positive.
                violations.Add($"Invalid resolution min: {rule.Match.ResolutionMin}");
            }
            if (rule.Match.ResolutionMax is not null and > 8640)
            {
                // Values above 8640 are rejected; a null maximum is allowed.
                violations.Add($"Invalid resolution max: {rule.Match.ResolutionMax}");
            }
            // The ordering check runs only when both bounds are set. For example, min 1080 with
            // max 720 fails.
            if (rule.Match.ResolutionMin != null && rule.Match.ResolutionMax != null && rule.Match.ResolutionMin > rule.Match.ResolutionMax)
            {
                violations.Add($"Resolution min {rule.Match.ResolutionMin} > max {rule.Match.ResolutionMax}");
            }
            // A null rule confidence passes; a set value must be between 0 and 1.
            if (rule.Apply.MinConfidence is < 0 or > 1)
            {
                violations.Add($"Rule min confidence {rule.Apply.MinConfidence} out of bounds [0,1]");
            }
        }
    }
    
    private void ValidateDefaults(PolicyDefaults defaults, List<string> violations)
    {
        if (defaults.MinConfidence is < 0 or > 1)
        {
            violations.Add($"Default min confidence {defaults.MinConfidence} out of bounds [0,1]");
        }
        
        // The allowed range is 1 to 30000 ms; zero and negative values fail.
        if (defaults.MaxResultAgeMs <= 0 || defaults.MaxResultAgeMs > 30000) // Max 30 seconds
        {
            violations.Add($"Max result age {defaults.MaxResultAgeMs}ms out of bounds (1-30000)");
        }
        
        // Unlike the result age, zero is allowed here; the upper bound is 300000 ms.
        if (defaults.MinMatchDurationMs is < 0 or > 300000) // Max 5 minutes
        {
            violations.Add($"Min match duration {defaults.MinMatchDurationMs}ms out of bounds (0-300000)");
        }
        
        foreach (var (phase, rateMs) in defaults.SamplingRatesMs)
        {
            // Each phase's sampling rate is checked separately against 100 to 30000 ms inclusive.
            if (rateMs is < 100 or > 30000) // 100ms to 30s
            {
                violations.Add($"Sampling rate for phase '{phase}' ({rateMs}ms) out of bounds [100-30000]");
            }
        }
        
        foreach (var (phase, count) in defaults.MinEvidenceCount)
        {
            // Counts from 0 to 100 inclusive are accepted for each phase.
            if (count is < 0 or > 100)
            {
                violations.Add($"Min evidence count for phase '{phase}' ({count}) out of bounds [0-100]");
            }
        }
        
        // Validate fallback lobby
        if (!string.IsNullOrWhiteSpace(defaults.FallbackLobbyType)
            && AnalysisLobbyTypes.Normalize(defaults.FallbackLobbyType) is null)
        {
            // A null result from Normalize marks a value that is not canonical; an empty or
            // whitespace value skips this check entirely.
            violations.Add($"Default fallback_lobby_type '{defaults.FallbackLobbyType}' is not a canonical lobby type " +
                $"({string.Join("/", AnalysisLobbyTypes.All)})");
        }
    }
    
    private static bool IsValidSemanticVersion(string version)
    {
        // Basic semver validation: X.Y.Z with optional pre-release/build metadata
        var pattern = @"^\d+\.\d+\.\d+(-[a-zA-Z0-9\-\.]+)?(\+[a-zA-Z0-9\-\.]+)?$";
        // Allows an optional pre-release and build suffix. For example, "1.2.3-beta.1+build.5"
        // matches, while "1.2" and "v1.2.3" do not.
        return Regex.IsMatch(version, pattern);
    }
    
    private static Dictionary<string, List<string>>? ConvertKeywordSets(Dictionary<string, KeywordSet>? keywordSets)
    {
        if (keywordSets == null)
            return null;
            
        // Because the dictionary ignores case, category keys that differ only by case become one
        // entry, and the later one replaces the earlier.
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, keywordSet) in keywordSets)
        {
            result[category] = keywordSet.Values;
        }
        return result;
    }
    
    private static Dictionary<string, List<string>>? ConvertPatternSets(Dictionary<string, PatternSet>? patternSets)
    {
        if (patternSets == null)
            return null;
            
        // Same case-insensitive flattening as for keywords, so pattern categories that differ only
        // by case also collapse to the last one.
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (category, patternSet) in patternSets)
        {
            result[category] = patternSet.Values;
        }
        return result;
    }
}
