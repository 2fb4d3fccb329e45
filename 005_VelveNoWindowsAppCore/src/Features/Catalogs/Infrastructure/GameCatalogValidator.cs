/*
 * Checks a parsed game catalog against structural and cross-reference rules and returns a single
 * content validation outcome. Validate first runs the rank ladder, term and mode-variant checks,
 * then walks modes, playlists and maps in that order, because map mode references and overrides
 * are resolved against the mode ids gathered in the modes pass. Every check appends to one shared
 * violation list through AddViolation, which stops recording at the cap, so earlier checks can
 * crowd out later ones. Warnings about unreferenced entries are only logged, and the accepted
 * schema range comes from the two fixed values in GetMinimumSchemaVersion and
 * GetMaximumSchemaVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;

/// <summary>
/// Validates game catalog data.
/// </summary>
public sealed class GameCatalogValidator : IContentValidator<GameCatalog>
{
    /// <summary>
    /// Used only to log the debug warning summary and the failure count.
    /// </summary>
    private readonly ILogger<GameCatalogValidator> _logger;
    /// <summary>
    /// Upper bound on recorded violations; the indexed loops also test it, so scanning of a very
    /// large catalog stops once 200 messages are held.
    /// </summary>
    private const int MaxViolations = 200;
    private const int DefaultSchemaVersion = 1; // Base schema version fallback
    // The shared asset CDN host. An icon or image URL must carry this exact host over HTTPS.
    private const string ContentCdnHost = "content.example";

    public GameCatalogValidator(ILogger<GameCatalogValidator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns a SchemaIncompatible failure only for null input; any other problem becomes a
    /// GuardViolation failure. Success is returned only when no violation was recorded, and
    /// warnings never affect the outcome.
    /// </summary>
    public ContentValidationResult Validate(GameCatalog? content)
    {
        if (content == null)
        {
            return ContentValidationResult.Failure(
                "Content is null",
                ContentValidationFailureKind.SchemaIncompatible,
                Array.Empty<string>());
        }

        // Shared with the private helpers and filled in the order the checks run.
        var violations = new List<string>();
        var warnings = new List<string>();

        // Validate basic properties
        if (string.IsNullOrWhiteSpace(content.GameId))
        {
            AddViolation(violations, "GameId is required");
        }

        if (string.IsNullOrWhiteSpace(content.GameName))
        {
            AddViolation(violations, "GameName is required");
        }

        // Validate collections
        if (content.Playlists == null)
        {
            AddViolation(violations, "Playlists collection cannot be null");
        }

        if (content.Modes == null)
        {
            AddViolation(violations, "Modes collection cannot be null");
        }

        if (content.Maps == null)
        {
            AddViolation(violations, "Maps collection cannot be null");
        }

        // Rank ladder block. Structural checks.
        ValidateRankLadder(content.RankLadder, violations);

        // These run before the mode, playlist and map loops, so their violations count toward the
        // cap first.
        ValidateTerms(content.Terms, violations);
        ValidateModeVariants(content, violations);

        // Track IDs for uniqueness and reference validation
        var modeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var playlistIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mapIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Filled only from map mode references that resolve; defined modes missing from it are
        // reported as unreferenced warnings below.
        var allReferencedModeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var allReferencedMapIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Validate modes
        if (content.Modes != null)
        {
            // Ids are trimmed and lowercased before insertion, and the set also ignores case, so '
            // Ranked' and 'ranked' count as duplicates: the later entry is reported and the first
            // stays registered.
            for (int i = 0; i < content.Modes.Count && violations.Count < MaxViolations; i++)
            {
                var mode = content.Modes[i];
                if (mode == null)
                {
                    AddViolation(violations, $"modes[{i}]: null entry");
                    continue;
                }

                var modeId = mode.Id?.Trim();
                if (string.IsNullOrWhiteSpace(modeId))
                {
                    AddViolation(violations, $"modes[{i}]: missing Id");
                }
                else
                {
                    var modeIdKey = modeId.ToLowerInvariant();
                    if (!modeIds.Add(modeIdKey))
                    {
                        AddViolation(violations, $"modes[{i}]: duplicate Id '{modeId}'");
                    }
                }

                if (string.IsNullOrWhiteSpace(mode.DisplayName))
                {
                    AddViolation(violations, $"modes[{i}]: id='{modeId}' missing DisplayName");
                }

                // A blank icon URL is allowed; a non-blank one must pass IsContentCdnUrl, so an
                // http URL or any other host is rejected.
                if (!string.IsNullOrWhiteSpace(mode.IconUrl) && !IsContentCdnUrl(mode.IconUrl))
                {
                    AddViolation(violations, $"modes[{i}]: id='{modeId}' icon_url must use https://{ContentCdnHost}/");
                }
            }
        }

        // Validate playlists
        if (content.Playlists != null)
        {
            // Playlists get the same null, Id and duplicate checks as modes but no URL check, and
            // no later check resolves references against their ids.
            for (int i = 0; i < content.Playlists.Count && violations.Count < MaxViolations; i++)
            {
                var playlist = content.Playlists[i];
                if (playlist == null)
                {
                    AddViolation(violations, $"playlists[{i}]: null entry");
                    continue;
                }

                var playlistId = playlist.Id?.Trim();
                if (string.IsNullOrWhiteSpace(playlistId))
                {
                    AddViolation(violations, $"playlists[{i}]: missing Id");
                }
                else
                {
                    var playlistIdKey = playlistId.ToLowerInvariant();
                    if (!playlistIds.Add(playlistIdKey))
                    {
                        AddViolation(violations, $"playlists[{i}]: duplicate Id '{playlistId}'");
                    }
                }

                if (string.IsNullOrWhiteSpace(playlist.DisplayName))
                {
                    AddViolation(violations, $"playlists[{i}]: id='{playlistId}' missing DisplayName");
                }
            }
        }

        // Validate maps
        if (content.Maps != null)
        {
            // Maps are checked after modes so that modeIds already holds every registered mode
            // when references are resolved.
            for (int i = 0; i < content.Maps.Count && violations.Count < MaxViolations; i++)
            {
                var map = content.Maps[i];
                if (map == null)
                {
                    AddViolation(violations, $"maps[{i}]: null entry");
                    continue;
                }

                var mapId = map.Id?.Trim();
                if (string.IsNullOrWhiteSpace(mapId))
                {
                    AddViolation(violations, $"maps[{i}]: missing Id");
                }
                else
                {
                    var mapIdKey = mapId.ToLowerInvariant();
                    if (!mapIds.Add(mapIdKey))
                    {
                        AddViolation(violations, $"maps[{i}]: duplicate Id '{mapId}'");
                    }
                }

                if (string.IsNullOrWhiteSpace(map.DisplayName))
                {
                    AddViolation(violations, $"maps[{i}]: id='{mapId}' missing DisplayName");
                }

                // Same CDN rule as mode icons; a blank image URL passes.
                if (!string.IsNullOrWhiteSpace(map.ImageUrl) && !IsContentCdnUrl(map.ImageUrl))
                {
                    AddViolation(violations, $"maps[{i}]: id='{mapId}' image_url must use https://{ContentCdnHost}/");
                }

                // Validate mode references
                if (map.Modes != null)
                {
                    // Each reference is trimmed and compared case-insensitively against modeIds. A
                    // blank entry is reported and skipped, and only resolved references are
                    // recorded for the unused-mode warning.
                    for (int j = 0; j < map.Modes.Count && violations.Count < MaxViolations; j++)
                    {
                        var modeId = map.Modes[j]?.Trim();
                        if (string.IsNullOrWhiteSpace(modeId))
                        {
                            AddViolation(violations, $"maps[{i}].modes[{j}]: null or empty mode reference");
                            continue;
                        }

                        var modeIdKey = modeId.ToLowerInvariant();
                        if (!modeIds.Contains(modeIdKey))
                        {
                            AddViolation(
                                violations,
                                $"maps[{i}]: id='{mapId}' references non-existent mode '{modeId}'");
                        }
                        else
                        {
                            allReferencedModeIds.Add(modeIdKey);
                        }
                    }
                }

                // mode_overrides and score_limits are keyed by mode id. Every key and every
                // stored mode must resolve against the published modes.
                if (map.ModeOverrides != null)
                {
                    // One entry can yield two violations, one for an unknown key and one for the
                    // stored value. The stored value is then tested in sequence: it must be a
                    // known mode, be listed in this map's modes and differ from the key, and only
                    // the first failing step is reported. For example, {'Ranked': 'ranked'} on a
                    // map listing 'Ranked' passes the first two steps, then both sides lower to
                    // 'ranked' and the self-mapping violation is added.
                    foreach (var (keyedMode, storedMode) in map.ModeOverrides)
                    {
                        // Checked per entry because a foreach has no cap in its condition.
                        if (violations.Count >= MaxViolations) break;
                        var keyedModeKey = keyedMode?.Trim().ToLowerInvariant();
                        var storedModeKey = storedMode?.Trim().ToLowerInvariant();

                        if (string.IsNullOrEmpty(keyedModeKey) || !modeIds.Contains(keyedModeKey))
                        {
                            AddViolation(violations,
                                $"maps[{i}]: id='{mapId}' mode_overrides reads non-existent mode '{keyedMode}'");
                        }

                        if (string.IsNullOrEmpty(storedModeKey) || !modeIds.Contains(storedModeKey))
                        {
                            AddViolation(violations,
                                $"maps[{i}]: id='{mapId}' mode_overrides stores non-existent mode '{storedMode}'");
                        }
                        else if (map.Modes == null || !map.Modes.Any(m =>
                                     string.Equals(m?.Trim(), storedModeKey, StringComparison.OrdinalIgnoreCase)))
                        {
                            AddViolation(violations,
                                $"maps[{i}]: id='{mapId}' mode_overrides stores '{storedMode}', which the map's modes do not list");
                        }
                        else if (string.Equals(keyedModeKey, storedModeKey, StringComparison.Ordinal))
                        {
                            AddViolation(violations,
                                $"maps[{i}]: id='{mapId}' mode_overrides maps '{keyedMode}' to itself");
                        }
                    }
                }

                if (map.ScoreLimits != null)
                {
                    // Keys are checked against this map's own mode list, not the global mode set,
                    // after trimming and ignoring case. The limit is tested independently, so an
                    // entry {'tdm': 0} on a map that does not list 'tdm' adds two violations.
                    foreach (var (mode, limit) in map.ScoreLimits)
                    {
                        if (violations.Count >= MaxViolations) break;
                        var keyedModeKey = mode?.Trim();

                        if (string.IsNullOrEmpty(keyedModeKey) || map.Modes == null ||
                            !map.Modes.Any(m => string.Equals(m?.Trim(), keyedModeKey, StringComparison.OrdinalIgnoreCase)))
                        {
                            AddViolation(violations,
                                $"maps[{i}]: id='{mapId}' score_limits names '{mode}', which the map's modes do not list");
                        }

                        if (limit <= 0)
                        {
                            AddViolation(violations,
                                $"maps[{i}]: id='{mapId}' score_limits['{mode}'] must be positive");
                        }
                    }
                }
            }
        }

        // Check for defined but unused modes and maps (warning only)
        if (violations.Count < MaxViolations)
        {
            // Warnings are skipped entirely once the cap is reached. The set holds lowercase keys,
            // so the original Id is looked up again to show it as written.
            foreach (var modeId in modeIds.Except(allReferencedModeIds))
            {
                var modeKey = content.Modes
                    ?.FirstOrDefault(m => string.Equals(m?.Id?.Trim(), modeId, StringComparison.OrdinalIgnoreCase))
                    ?.Id;
                warnings.Add($"Mode '{modeKey}' is defined but never referenced");
            }

            foreach (var mapId in mapIds.Except(allReferencedMapIds))
            {
                var mapKey = content.Maps
                    ?.FirstOrDefault(m => string.Equals(m?.Id?.Trim(), mapId, StringComparison.OrdinalIgnoreCase))
                    ?.Id;
                warnings.Add($"Map '{mapKey}' is defined but never referenced");
            }
        }

        // Validate schema version range
        var schemaVersion = content.SchemaVersion > 0 ? content.SchemaVersion : DefaultSchemaVersion;
        // A SchemaVersion of zero or below is treated as DefaultSchemaVersion before this test, so
        // 0 passes as 1, while 3 yields 'Unsupported schema version: 3. Supported range: 1-2'.
        if (schemaVersion < GetMinimumSchemaVersion() || schemaVersion > GetMaximumSchemaVersion())
        {
            AddViolation(
                violations,
                $"Unsupported schema version: {schemaVersion}. Supported range: {GetMinimumSchemaVersion()}-{GetMaximumSchemaVersion()}");
        }

        // rank_ladder is a v2 schema feature - a v1 document must not carry one.
        if (content.RankLadder != null && schemaVersion < 2)
        {
            // ValidateRankLadder has already run on the same ladder, so a version 1 catalog with a
            // malformed ladder collects both its structural violations and this one.
            AddViolation(violations, "rank_ladder requires schema_version 2 or newer");
        }

        // Check for empty collections
        if (content.Modes?.Count == 0)
        {
            // Only an empty, non-null modes list reaches this rule; a null Modes was reported
            // earlier and a null Maps count does not compare greater than zero.
            if (content.Maps?.Count > 0)
            {
                AddViolation(violations, "Maps defined without any modes");
            }
        }

        // Log warnings if any
        if (warnings.Count > 0)
        {
            // Only the first 10 warnings are joined, and only at Debug level; they are not part of
            // the returned result.
            _logger.LogDebug(
                "Game catalog validation warnings: {Warnings}",
                string.Join("; ", warnings.Take(10)));
        }

        if (violations.Count >= MaxViolations)
        {
            AddViolation(violations, $"Validation stopped after {MaxViolations} violations");
        }

        if (violations.Count > 0)
        {
            _logger.LogWarning(
                "Game catalog validation failed with {Count} violations",
                violations.Count);
            // All messages are packed into one detail string, so callers receive a one-element
            // array however many violations were found.
            return ContentValidationResult.Failure(
                $"Validation failed with {violations.Count} violations",
                ContentValidationFailureKind.GuardViolation,
                new[] { string.Join("; ", violations) });
        }

        return ContentValidationResult.Success();
    }

    /// <summary>
    /// Fixed bounds shared by Validate and IsVersionCompatible.
    /// </summary>
    public int GetMinimumSchemaVersion() => 1;
    public int GetMaximumSchemaVersion() => 2;
    public (int MinSchemaVersion, int MaxSchemaVersion) GetSupportedSchemaRange() => (GetMinimumSchemaVersion(), GetMaximumSchemaVersion());

    /// <summary>
    /// Accepts an optional single leading 'v' in either case followed by an integer in the
    /// supported range. 'v2' and '2' pass, 'V3' is out of range, and '2.1' or 'vv1' fail because
    /// int.TryParse rejects what remains.
    /// </summary>
    public bool IsVersionCompatible(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return false;
        }

        // Parse "v1" to 1
        if (version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            version = version.Substring(1);
        }

        if (int.TryParse(version, out var versionNumber))
        {
            var (min, max) = GetSupportedSchemaRange();
            return versionNumber >= min && versionNumber <= max;
        }

        return false;
    }

    /// <summary>
    /// A null term list is allowed and adds nothing. Ids are trimmed and the set ignores case, so
    /// 'KD' and 'kd' are duplicates. A term needs at least one non-blank detection pattern; an
    /// empty list fails because All is true when there are no elements.
    /// </summary>
    private static void ValidateTerms(List<TermDefinition>? terms, List<string> violations)
    {
        if (terms == null)
        {
            return;
        }

        var termIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < terms.Count && violations.Count < MaxViolations; i++)
        {
            var term = terms[i];
            if (term == null)
            {
                AddViolation(violations, $"terms[{i}]: null entry");
                continue;
            }

            var termId = term.Id?.Trim();
            if (string.IsNullOrWhiteSpace(termId))
            {
                AddViolation(violations, $"terms[{i}]: missing Id");
            }
            else if (!termIds.Add(termId))
            {
                AddViolation(violations, $"terms[{i}]: duplicate Id '{termId}'");
            }

            if (term.DetectionPatterns == null || term.DetectionPatterns.All(string.IsNullOrWhiteSpace))
            {
                AddViolation(violations, $"terms[{i}]: id='{termId}' needs at least one detection_pattern");
            }
        }
    }

    /// <summary>
    /// Builds the set of declared variant ids first, trimmed and case-insensitive, then checks
    /// every mode's alias variant keys against it. A null mode, or one without aliases, iterates an
    /// empty dictionary. These foreach loops do not stop at the cap; AddViolation just stops
    /// recording.
    /// </summary>
    private static void ValidateModeVariants(GameCatalog content, List<string> violations)
    {
        // Every mode's aliases.variants keys must name an id declared in mode_variants.
        var declaredVariantIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var variant in content.ModeVariants ?? [])
        {
            if (string.IsNullOrWhiteSpace(variant?.Id))
            {
                AddViolation(violations, "mode_variants: missing id");
            }
            else if (!declaredVariantIds.Add(variant.Id.Trim()))
            {
                AddViolation(violations, $"mode_variants: duplicate id '{variant.Id}'");
            }
        }

        foreach (var mode in content.Modes ?? [])
        {
            // An undeclared key and a null, empty or all-blank name list are reported separately,
            // so one key can give two violations.
            foreach (var (variantId, names) in mode?.Aliases?.Variants ?? new())
            {
                if (!declaredVariantIds.Contains(variantId.Trim()))
                {
                    AddViolation(violations, $"mode '{mode!.Id}': aliases.variants names undeclared variant '{variantId}' (declare it in mode_variants)");
                }

                if (names == null || names.All(string.IsNullOrWhiteSpace))
                {
                    AddViolation(violations, $"mode '{mode!.Id}': aliases.variants.{variantId} has no name");
                }
            }
        }
    }

    /// <summary>
    /// Silently drops messages once the list holds MaxViolations entries, so the list never grows
    /// past that count.
    /// </summary>
    private static void AddViolation(List<string> violations, string message)
    {
        if (violations.Count < MaxViolations)
        {
            violations.Add(message);
        }
    }

    /// <summary>
    /// True when the value is an absolute HTTPS URL pointing at the shared asset CDN.
    /// </summary>
    private static bool IsContentCdnUrl(string value)
    {
        // Requires an absolute URI, the https scheme and a host equal to ContentCdnHost ignoring
        // case. An http URL, a relative path or a subdomain of that host fails.
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, ContentCdnHost, StringComparison.OrdinalIgnoreCase);
    }

    // An absent ceiling is legal ONLY on the final band, whose ladder has no upper end.
    private static void ValidateRankLadder(RankLadderDefinition? ladder, List<string> violations)
    {
        // A missing ladder is valid here; Validate decides separately whether the schema version
        // allows one.
        if (ladder == null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ladder.RatingName))
        {
            AddViolation(violations, "rank_ladder.rating_name is required");
        }

        // A null or empty band list ends the check early, so leaderboard statuses are not examined
        // in that case.
        if (ladder.Bands is not { Count: > 0 })
        {
            AddViolation(violations, "rank_ladder.bands must not be empty");
            return;
        }

        // Shared by bands and leaderboard statuses, so a leaderboard id may not reuse any band id,
        // ignoring case.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var orders = new HashSet<int>();

        if (ladder.Bands.Any(b => b == null))
        {
            AddViolation(violations, "rank_ladder.bands: null entry");
        }

        // Bands are sorted by Order, and the index in every message is the sorted position, not
        // the source position. Null bands are reported once and dropped. OrderBy keeps source
        // order for ties, so of two bands with the same Order the later one gets the
        // duplicate-order violation.
        var orderedBands = ladder.Bands.Where(b => b != null).OrderBy(b => b.Order).ToList();

        for (int i = 0; i < orderedBands.Count && violations.Count < MaxViolations; i++)
        {
            var band = orderedBands[i];
            var location = $"rank_ladder.bands[{i}]";
            // The highest-ordered band counts as final, and the ceiling rules below depend on it.
            var isFinalBand = i == orderedBands.Count - 1;

            if (string.IsNullOrWhiteSpace(band.Id))
            {
                AddViolation(violations, $"{location}.id is required");
            }
            else if (!ids.Add(band.Id))
            {
                AddViolation(violations, $"{location}: duplicate id '{band.Id}'");
            }

            if (string.IsNullOrWhiteSpace(band.DisplayName))
            {
                AddViolation(violations, $"{location}.display_name is required");
            }

            if (string.IsNullOrWhiteSpace(band.Tier))
            {
                AddViolation(violations, $"{location}.tier is required");
            }

            if (string.IsNullOrWhiteSpace(band.IconKey))
            {
                AddViolation(violations, $"{location}.icon_key is required");
            }
            else if (Uri.TryCreate(band.IconKey, UriKind.Absolute, out _))
            {
                // Icons are referenced by CDN-relative asset key.
                AddViolation(violations, $"{location}.icon_key must be a CDN-relative asset key, not a URL");
            }

            // A null Division passes; only a present value of zero or less is rejected.
            if (band.Division is <= 0)
            {
                AddViolation(violations, $"{location}.division must be positive when present");
            }

            if (band.SrFloor < 0)
            {
                AddViolation(violations, $"{location}.sr_floor must be non-negative");
            }

            // A band without a ceiling skips this comparison.
            if (band.SrCeiling is { } ceiling && ceiling <= band.SrFloor)
            {
                AddViolation(violations, $"{location}.sr_ceiling must be greater than sr_floor");
            }

            if (band.SrCeiling is null && !isFinalBand)
            {
                AddViolation(violations, $"{location}.sr_ceiling may be null only for the final band");
            }

            if (band.SrCeiling is not null && isFinalBand)
            {
                AddViolation(violations,
                    $"{location}.sr_ceiling must be null on the final band (the ladder has no top ceiling)");
            }

            if (!orders.Add(band.Order))
            {
                AddViolation(violations, $"{location}: duplicate order {band.Order}");
            }

            // Together with the contiguity check below, the ladder must start at 0 with no gaps.
            // Floor 0 with ceiling 100, floor 100 with ceiling 250, and a final floor 250 with no
            // ceiling pass, while a second band with floor 120 after a ceiling of 100 fails.
            if (i == 0 && band.SrFloor != 0)
            {
                AddViolation(violations, $"{location}.sr_floor must begin at 0");
            }

            if (i > 0)
            {
                var previous = orderedBands[i - 1];
                // A non-final band with a null ceiling has already failed above, and the next band
                // also fails here, since null never equals a floor.
                if (previous.SrCeiling != band.SrFloor)
                {
                    AddViolation(violations,
                        $"{location}.sr_floor {band.SrFloor} is not contiguous with '{previous.Id}' sr_ceiling {previous.SrCeiling?.ToString() ?? "null"}");
                }
            }
        }

        // Leaderboard ranks: validate structurally.
        if (ladder.LeaderboardStatuses == null)
        {
            AddViolation(violations, "rank_ladder.leaderboard_statuses cannot be null");
            return;
        }

        // The loop has no cap in its condition; AddViolation alone limits what is recorded.
        foreach (var leaderboardRank in ladder.LeaderboardStatuses)
        {
            // The location is built before the id check, so a missing id shows as empty quotes in
            // the message.
            var location = $"rank_ladder.leaderboard_statuses['{leaderboardRank.Id}']";

            if (string.IsNullOrWhiteSpace(leaderboardRank.Id))
            {
                AddViolation(violations, $"{location}.id is required");
            }
            else if (!ids.Add(leaderboardRank.Id))
            {
                AddViolation(violations, $"{location}: duplicate rank id '{leaderboardRank.Id}'");
            }

            if (string.IsNullOrWhiteSpace(leaderboardRank.DisplayName))
            {
                AddViolation(violations, $"{location}.display_name is required");
            }

            if (leaderboardRank.MinimumSr < 0)
            {
                AddViolation(violations, $"{location}.minimum_sr must be non-negative");
            }

            if (leaderboardRank.MaximumPosition <= 0)
            {
                AddViolation(violations, $"{location}.maximum_position must be positive");
            }

            if (string.IsNullOrWhiteSpace(leaderboardRank.IconKey))
            {
                AddViolation(violations, $"{location}.icon_key is required");
            }
            else if (Uri.TryCreate(leaderboardRank.IconKey, UriKind.Absolute, out _))
            {
                // Same rule as the ladder bands - CDN-relative keys only, never a URL.
                AddViolation(violations, $"{location}.icon_key must be a CDN-relative asset key, not a URL");
            }
        }
    }
}
