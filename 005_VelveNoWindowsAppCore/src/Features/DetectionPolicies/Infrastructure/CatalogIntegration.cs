/*
 * Resolves noisy text, such as OCR output, to catalog entity ids for one game at a time.
 * CatalogIntegration loads a game's catalog through ICatalogProvider in InitializeAsync. It then
 * builds one FuzzyIndex for each of maps, modes, playlists and terms, from ids, display names,
 * aliases and language-pack aliases. ResolveFuzzy picks an index by catalog reference, asks it for
 * the best match, adds the display name and fills telemetry. When the provider raises
 * CatalogChanged for the current game, the catalog is fetched again and all four indexes are
 * rebuilt.
 */
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Common;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

public sealed class CatalogIntegration
{
    private readonly ILogger<CatalogIntegration> _logger;
    private readonly ICatalogProvider _catalogProvider;
    /// <summary>
    /// Catalog and indexes are replaced by swapping whole references, so a reader holds either the
    /// old object or the new one and never a half-built list.
    /// </summary>
    private volatile IndexedCatalog? _catalog;
    private volatile FuzzyIndex? _mapIndex;
    private volatile FuzzyIndex? _modeIndex;
    private volatile FuzzyIndex? _playlistIndex;
    private volatile FuzzyIndex? _termIndex;
    /// <summary>
    /// Set by InitializeAsync and read by GetScoreLimit and the change handler; until
    /// InitializeAsync runs it is null, so change events are ignored and no score limit is
    /// returned.
    /// </summary>
    private string? _currentGameId;

    public CatalogIntegration(
        ILogger<CatalogIntegration> logger,
        ICatalogProvider catalogProvider)
    {
        _logger = logger;
        _catalogProvider = catalogProvider;
        // Subscribed here, before any catalog is loaded, so a change event that arrives before
        // InitializeAsync is dropped by the game id check in the handler.
        _catalogProvider.CatalogChanged += OnCatalogChanged;
    }

    public async Task<bool> InitializeAsync(string gameId, CancellationToken ct = default)
    {
        try
        {
            _logger.LogDebug("Initializing catalog for game {GameId}", gameId);
            // Set before the fetch, so a CatalogChanged for this game raised while the fetch is
            // pending is still handled. If no catalog is found, the id stays set and any earlier
            // indexes remain in use.
            _currentGameId = gameId;

            var catalog = await _catalogProvider.GetCatalogAsync(gameId, ct);
            if (catalog == null)
            {
                _logger.LogWarning("No catalog found for game {GameId}", gameId);
                return false;
            }

            // The indexes must be built after this assignment, because BuildFuzzyIndexes reads
            // them from _catalog rather than from a parameter.
            _catalog = catalog;

            // Build indexes
            BuildFuzzyIndexes();

            _logger.LogInformation(
                "Catalog initialized for {GameId}: {MapCount} maps, {ModeCount} modes, {PlaylistCount} playlists, {TermCount} terms",
                gameId,
                catalog.MapsById.Count,
                catalog.ModesById.Count,
                catalog.PlaylistsById.Count,
                catalog.TermsById.Count);

            return true;
        }
        catch (Exception ex)
        {
            // Provider and index-building failures are logged and turned into false, so callers
            // only see the boolean.
            _logger.LogError(ex, "Failed to initialize catalog for game {GameId}", gameId);
            return false;
        }
    }

    /// <summary>
    /// Resolves raw text to a catalog entity using fuzzy matching
    /// </summary>
    /// <param name="input">Raw text from OCR or detection</param>
    /// <param name="catalogRef">Catalog reference (e.g., "catalog.maps")</param>
    /// <param name="threshold">Minimum match score (0-100)</param>
    /// <param name="telemetry">Output telemetry information</param>
    /// <returns>Matched entity ID or null if no match</returns>
    public CatalogFuzzyMatch? ResolveFuzzy(
        string input,
        string catalogRef,
        int threshold,
        out FuzzyMatchTelemetry? telemetry,
        IReadOnlySet<string>? allowedIds = null)
    {
        // Telemetry is always created first, so every return path, including the early ones, hands
        // back an object with at least the source text, reference and threshold.
        telemetry = new FuzzyMatchTelemetry
        {
            SourceText = input,
            CatalogRef = catalogRef,
            Threshold = threshold,
            Timestamp = DateTimeOffset.UtcNow
        };

        if (string.IsNullOrWhiteSpace(input))
        {
            telemetry.Error = "Empty input";
            return null;
        }

        // The reference is matched case-insensitively, so "Catalog.Maps" works. An index is null
        // both for an unknown reference and before InitializeAsync has built anything, and both
        // cases produce this error.
        var index = GetIndexForRef(catalogRef);
        if (index == null)
        {
            telemetry.Error = $"Unknown catalog reference: {catalogRef}";
            _logger.LogWarning("Unknown catalog reference: {CatalogRef}", catalogRef);
            return null;
        }

        var match = index.FindBestMatch(input, threshold, allowedIds, out var outranking);
        // An outranking entry only exists when allowedIds narrowed the search and a higher-scoring
        // entity outside that set was found. In that case match is null and the reason is kept
        // here in telemetry.
        if (outranking != null)
        {
            telemetry.Error = $"Reads as '{outranking.EntityId}' ({outranking.Score}), outside the allowed ids";
        }
        
        // Populate DisplayName from catalog
        if (match != null && _catalog != null)
        {
            // Tells the catalog which kind of entity the id belongs to, since the same id may
            // appear under more than one kind.
            var kind = catalogRef.ToLowerInvariant() switch
            {
                "catalog.maps" => CatalogEntityKind.Map,
                "catalog.modes" => CatalogEntityKind.Mode,
                "catalog.playlists" => CatalogEntityKind.Playlist,
                "catalog.terms" => CatalogEntityKind.Term,
                _ => CatalogEntityKind.Any
            };
            
            var displayName = _catalog.GetDisplayName(match.EntityId, kind);
            match = match with { DisplayName = displayName };
        }
        
        // Populate telemetry
        telemetry.MatchedId = match?.EntityId;
        telemetry.MatchedAlias = match?.MatchedAlias;
        telemetry.Variant = match?.Variant;
        telemetry.Score = match?.Score ?? 0;
        telemetry.SecondBestScore = match?.SecondBestScore ?? 0;
        // Margin is how far the winner beat the best other entity; for example a score of 92
        // against 85 gives 7. It is 0 when nothing matched.
        telemetry.Margin = match != null ? match.Score - match.SecondBestScore : 0;
        telemetry.CatalogVersion = _catalog?.Source.CatalogVersion;
        telemetry.Success = match != null;

        if (match != null)
        {
            _logger.LogDebug(
                "Fuzzy match: '{Input}' -> '{MatchedAlias}' (ID: {EntityId}, DisplayName: {DisplayName}, Score: {Score}, Margin: {Margin})",
                input,
                match.MatchedAlias,
                match.EntityId,
                match.DisplayName ?? "null",
                match.Score,
                telemetry.Margin);
        }
        else
        {
            _logger.LogTrace(
                "No fuzzy match for '{Input}' in {CatalogRef} (threshold: {Threshold})",
                input,
                catalogRef,
                threshold);
        }

        return match;
    }

    /// <summary>
    /// Gets the score limit for a given map and mode combination
    /// </summary>
    public int? GetScoreLimit(string? mapId, string? modeId)
    {
        // Reads the field once into a local, so the null check and the call use the same value
        // even if initialization runs for another game in between.
        var gameId = _currentGameId;
        if (string.IsNullOrEmpty(gameId))
            return null;

        return CatalogScoreLimits.GetScoreLimit(_catalogProvider, mapId, modeId, gameId);
    }

    public bool SupportsReference(string catalogRef)
    {
        // This reports whether the index has been built yet, not whether the catalog has any
        // entries of that kind; an empty catalog still yields a non-null index.
        return catalogRef.ToLowerInvariant() switch
        {
            "catalog.maps" => _mapIndex != null,
            "catalog.modes" => _modeIndex != null,
            "catalog.playlists" => _playlistIndex != null,
            "catalog.terms" => _termIndex != null,
            _ => false
        };
    }

    private void BuildFuzzyIndexes()
    {
        // Works from a local copy of the catalog, so a concurrent replacement cannot mix entries
        // from two catalogs within one build.
        var catalog = _catalog;
        if (catalog == null) return;

        // Build map index
        var mapEntries = new List<FuzzyIndexEntry>();
        foreach (var map in catalog.MapsById.Values)
        {
            // The id itself is indexed as an alias, so raw ids in the input resolve exactly. Each
            // entry carries the same text as both Alias and OriginalAlias.
            mapEntries.Add(new FuzzyIndexEntry(map.Id, map.Id, map.Id));
            if (!string.IsNullOrEmpty(map.DisplayName))
                mapEntries.Add(new FuzzyIndexEntry(map.Id, map.DisplayName, map.DisplayName));
            if (map.Aliases?.Exact != null)
            {
                foreach (var alias in map.Aliases.Exact)
                    mapEntries.Add(new FuzzyIndexEntry(map.Id, alias, alias));
            }
            if (map.Aliases?.Tokens != null)
            {
                foreach (var alias in map.Aliases.Tokens)
                    mapEntries.Add(new FuzzyIndexEntry(map.Id, alias, alias));
            }
        }
        AddPackAliases(mapEntries, catalog, CatalogEntityKind.Map);
        // The entry lists can hold the same alias more than once for an entity; FuzzyIndex
        // collapses those after normalization.
        _mapIndex = new FuzzyIndex(mapEntries, "maps", _logger as ILogger<FuzzyIndex>);

        // Build mode index
        var modeEntries = new List<FuzzyIndexEntry>();
        foreach (var mode in catalog.ModesById.Values)
        {
            modeEntries.Add(new FuzzyIndexEntry(mode.Id, mode.Id, mode.Id));
            if (!string.IsNullOrEmpty(mode.DisplayName))
                modeEntries.Add(new FuzzyIndexEntry(mode.Id, mode.DisplayName, mode.DisplayName));
            if (mode.Aliases?.Exact != null)
            {
                foreach (var alias in mode.Aliases.Exact)
                    modeEntries.Add(new FuzzyIndexEntry(mode.Id, alias, alias));
            }
            if (mode.Aliases?.Tokens != null)
            {
                foreach (var alias in mode.Aliases.Tokens)
                    modeEntries.Add(new FuzzyIndexEntry(mode.Id, alias, alias));
            }

            // Add variants
            foreach (var variant in mode.Aliases?.Variants ?? new Dictionary<string, List<string>>())
            {
                var variantName = variant.Key;
                foreach (var alias in variant.Value ?? new List<string>())
                {
                    // Variant aliases carry their variant key, trimmed and lower-cased, into the
                    // match. Because FuzzyIndex keeps only the first entry per entity and
                    // normalized alias, a variant alias that equals a plain alias of the same mode
                    // loses its variant.
                    modeEntries.Add(new FuzzyIndexEntry(mode.Id, alias, alias, variantName.Trim().ToLowerInvariant()));
                }
            }
        }
        AddPackAliases(modeEntries, catalog, CatalogEntityKind.Mode);
        _modeIndex = new FuzzyIndex(modeEntries, "modes", _logger as ILogger<FuzzyIndex>);

        // Build playlist index
        var playlistEntries = new List<FuzzyIndexEntry>();
        foreach (var playlist in catalog.PlaylistsById.Values)
        {
            // Playlists only get their id and display name here; any other spellings must come
            // from language-pack aliases.
            playlistEntries.Add(new FuzzyIndexEntry(playlist.Id, playlist.Id, playlist.Id));
            if (!string.IsNullOrEmpty(playlist.DisplayName))
                playlistEntries.Add(new FuzzyIndexEntry(playlist.Id, playlist.DisplayName, playlist.DisplayName));
        }
        AddPackAliases(playlistEntries, catalog, CatalogEntityKind.Playlist);
        _playlistIndex = new FuzzyIndex(playlistEntries, "playlists", _logger as ILogger<FuzzyIndex>);

        // Build term index
        var termEntries = new List<FuzzyIndexEntry>();
        foreach (var term in catalog.TermsById.Values)
        {
            termEntries.Add(new FuzzyIndexEntry(term.Id, term.Id, term.Id));
            if (!string.IsNullOrEmpty(term.DisplayName))
                termEntries.Add(new FuzzyIndexEntry(term.Id, term.DisplayName, term.DisplayName));
            // Detection patterns are treated as ordinary aliases, so they are fuzzily scored like
            // any other text.
            foreach (var pattern in term.DetectionPatterns ?? new List<string>())
                termEntries.Add(new FuzzyIndexEntry(term.Id, pattern, pattern));
            foreach (var alias in term.Aliases?.Exact ?? new List<string>())
                termEntries.Add(new FuzzyIndexEntry(term.Id, alias, alias));
            foreach (var alias in term.Aliases?.Tokens ?? new List<string>())
                termEntries.Add(new FuzzyIndexEntry(term.Id, alias, alias));
        }
        AddPackAliases(termEntries, catalog, CatalogEntityKind.Term);
        _termIndex = new FuzzyIndex(termEntries, "terms", _logger as ILogger<FuzzyIndex>);

        // The counts are taken before de-duplication, and the pack alias figure is the total
        // across all kinds, not the number added to these four indexes.
        _logger.LogDebug(
            "Built fuzzy indexes: {MapEntries} map entries, {ModeEntries} mode entries, {PlaylistEntries} playlist entries, {TermEntries} term entries ({PackAliases} from language packs)",
            mapEntries.Count,
            modeEntries.Count,
            playlistEntries.Count,
            termEntries.Count,
            catalog.PackAliases.Count);
    }

    /// <summary>
    /// Merges the catalog's language pack aliases of the given kind into that kind's index.
    /// </summary>
    private static void AddPackAliases(List<FuzzyIndexEntry> entries, IndexedCatalog catalog, CatalogEntityKind kind)
    {
        // The whole pack alias list is scanned once for each kind, and only entries of the
        // requested kind are kept. Each one keeps its own Variant, which is stored unchanged.
        foreach (var packAlias in catalog.PackAliases)
        {
            if (packAlias.Kind != kind) continue;

            entries.Add(new FuzzyIndexEntry(packAlias.EntityId, packAlias.Text, packAlias.Text, packAlias.Variant));
        }
    }

    private FuzzyIndex? GetIndexForRef(string catalogRef)
    {
        return catalogRef.ToLowerInvariant() switch
        {
            "catalog.maps" => _mapIndex,
            "catalog.modes" => _modeIndex,
            "catalog.playlists" => _playlistIndex,
            "catalog.terms" => _termIndex,
            _ => null
        };
    }

    private void OnCatalogChanged(object? sender, CatalogChangedEventArgs e)
    {
        // The event signature returns void, so the async work is handed to SafeVoid.Run along with
        // the logger and the handler name.
        SafeVoid.Run(() => OnCatalogChangedCoreAsync(sender, e), _logger, nameof(OnCatalogChanged));
    }

    private async Task OnCatalogChangedCoreAsync(object? sender, CatalogChangedEventArgs e)
    {
        try
        {
            // Events for any game other than the current one are ignored; the ids are compared
            // ignoring case.
            if (!string.Equals(e.GameId, _currentGameId, StringComparison.OrdinalIgnoreCase))
                return;

            _logger.LogInformation("Catalog changed for {GameId}, refreshing data and rebuilding indexes", e.GameId);

            // Refresh the catalog
            var catalog = await _catalogProvider.GetCatalogAsync(e.GameId);
            // If the refreshed catalog is null, the previous catalog and indexes stay in place.
            if (catalog != null)
            {
                _catalog = catalog;
                BuildFuzzyIndexes();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle catalog change for {GameId}", e.GameId);
        }
    }
}

/// <summary>
/// Fuzzy matching index for catalog entities
/// </summary>
internal sealed class FuzzyIndex
{
    /// <summary>
    /// Each alias is paired with its normalized form, computed once here, so lookups only need to
    /// normalize the input.
    /// </summary>
    private readonly List<(string NormalizedAlias, FuzzyIndexEntry Entry)> _entries;
    private readonly string _indexName;
    private readonly ILogger<FuzzyIndex>? _logger;

    public FuzzyIndex(
        IEnumerable<FuzzyIndexEntry> entries,
        string indexName,
        ILogger<FuzzyIndex>? logger = null)
    {
        _indexName = indexName;
        _logger = logger;
        // DistinctBy keeps the first entry for each pair of entity id and normalized alias, so
        // entries added earlier in BuildFuzzyIndexes take precedence.
        _entries = entries
            .Select(e => (NormalizeText(e.Alias), e))
            .DistinctBy(e => (e.Item2.EntityId, e.Item1))
            .ToList();
    }

    /// <summary>
    /// Same search, with the outranking result thrown away.
    /// </summary>
    public CatalogFuzzyMatch? FindBestMatch(string input, int threshold, IReadOnlySet<string>? allowedIds = null)
        => FindBestMatch(input, threshold, allowedIds, out var _);

    /// <summary>
    /// Finds the best match for the input text.
    /// When allowedIds is supplied the search is confined to those ids. If an entry from the rest of the index
    /// scores higher than the confined match, the confined match is rejected and that entry is reported through
    /// outranking.
    /// </summary>
    public CatalogFuzzyMatch? FindBestMatch(
        string input,
        int threshold,
        IReadOnlySet<string>? allowedIds,
        out CatalogFuzzyMatch? outranking)
    {
        outranking = null;

        if (string.IsNullOrWhiteSpace(input))
            return null;

        var normalizedInput = NormalizeText(input);

        // Without allowedIds the whole index is searched once, with the margin check.
        if (allowedIds is null)
            return FindBestMatch(normalizedInput, input, threshold, _entries);

        var confined = FindBestMatch(
            normalizedInput, input, threshold,
            _entries.Where(e => allowedIds.Contains(e.Entry.EntityId)).ToList());

        // Without a confined match, or with a perfect one, nothing from the rest of the index can outrank it.
        if (confined is null || confined.Score >= 100)
            return confined;

        // This pass uses threshold 0 and no margin check, so any entity outside the set that
        // scores strictly higher wins. For example, a confined 80 against an outside 86 is
        // rejected, while a tie keeps the confined match.
        var unconfined = FindBestMatch(
            normalizedInput, input, threshold: 0,
            _entries.Where(e => !allowedIds.Contains(e.Entry.EntityId)).ToList(),
            checkMargin: false);

        if (unconfined is not null && unconfined.Score > confined.Score)
        {
            _logger?.LogDebug(
                "Rejecting filtered match in {IndexName}: '{Input}' -> '{Match}' ({Score}) reads closer to '{Other}' ({OtherScore}), outside the evidence's ids",
                _indexName, input, confined.EntityId, confined.Score, unconfined.EntityId, unconfined.Score);

            outranking = unconfined;
            return null;
        }

        return confined;
    }

    private CatalogFuzzyMatch? FindBestMatch(
        string normalizedInput,
        string input,
        int threshold,
        IReadOnlyList<(string NormalizedAlias, FuzzyIndexEntry Entry)> entries,
        bool checkMargin = true)
    {
        // Try exact match first
        foreach (var (normalizedAlias, entry) in entries)
        {
            // The comparison is ordinal on the normalized text. The first entry in list order wins
            // and gets score 100 with a second-best of 0, with no ambiguity check.
            if (string.Equals(normalizedInput, normalizedAlias, StringComparison.Ordinal))
            {
                return new CatalogFuzzyMatch(entry.EntityId, entry.Alias, entry.OriginalAlias, 100, 0, null, entry.Variant);
            }
        }

        // Build candidate inputs: the raw input, then versions clipped at either end, each with a score penalty
        var candidateInputs = new List<(string Input, int Clipping)>
        {
            (normalizedInput, 0) // Raw input first
        };

        // Clipped copies let a stray character at either end still reach an alias. For a
        // 6-character input "abcdef" the candidates are abcdef (0), bcdef (2), cdef (4), abcde (2)
        // and abcd (4). A 4-character input only gets the one-character clips, and 3 or fewer
        // characters are tested raw.
        if (normalizedInput.Length > 3)
        {
            candidateInputs.Add((normalizedInput.Substring(1), 2));      // Left clip 1
            if (normalizedInput.Length > 4)
                candidateInputs.Add((normalizedInput.Substring(2), 4));  // Left clip 2
            
            candidateInputs.Add((normalizedInput.Substring(0, normalizedInput.Length - 1), 2)); // Right clip 1
            if (normalizedInput.Length > 4)
                candidateInputs.Add((normalizedInput.Substring(0, normalizedInput.Length - 2), 4)); // Right clip 2
        }

        FuzzyIndexEntry? bestEntry = null;
        string? bestMatchedAlias = null;
        int bestScore = 0;
        // Best and second-best are kept across all candidate inputs, so a clipped form of the
        // input competes with the raw one.
        int secondBestScore = 0;
        string? bestOriginalAlias = null;
        string? bestVariant = null;

        foreach (var (inputToTest, clipping) in candidateInputs)
        {
            foreach (var (normalizedAlias, entry) in entries)
            {
                // Take the better of the plain and the space-insensitive similarity
                var score = Math.Max(
                    StringSimilarity.GetSimilarityPercentage(inputToTest, normalizedAlias),
                    StringSimilarity.GetSimilarityPercentage(inputToTest.Replace(" ", ""), normalizedAlias.Replace(" ", ""))
                );

                // Clipped forms lose 2 or 4 points, so a clipped form only wins when it beats the
                // raw form's best score by more than its penalty.
                var clippedScore = Math.Max(0, score - clipping);

                // Check if this candidate belongs to the same entity as the current best candidate
                var isSameEntity = bestEntry != null && string.Equals(bestEntry.EntityId, entry.EntityId, StringComparison.Ordinal);

                if (clippedScore > bestScore)
                {
                    // Found a new best score. If this is a candidate for a different entity,
                    // bestScore (the previous best) becomes the new secondBestScore.
                    if (!isSameEntity)
                    {
                        secondBestScore = bestScore;
                    }

                    bestScore = clippedScore;
                    bestEntry = entry;
                    bestMatchedAlias = entry.Alias;
                    bestOriginalAlias = entry.OriginalAlias;
                    bestVariant = entry.Variant;
                }
                else if (clippedScore > secondBestScore && !isSameEntity)
                {
                    // Not a new best, but better than the current second AND for a different entity than bestEntry
                    // (we don't want to count the same entity as "ambiguous" against itself)
                    secondBestScore = clippedScore;
                }
            }
        }

        // The threshold is applied to the clipped score, after all candidates have been tried.
        if (bestEntry == null || bestScore < threshold)
            return null;

        // Ambiguity rejection:
        // If the input is short (up to 4 characters) and the second-best match
        // for a DIFFERENT entity is too close, reject the match to prevent picking the wrong term
        // from OCR artifacts. Skipped for the pass over the rest of the index, which only serves
        // as a comparison for a confined match.
        if (checkMargin && normalizedInput.Length <= 4 && (bestScore - secondBestScore) < 5)
        {
            _logger?.LogDebug(
                "Rejecting ambiguous short string match in {IndexName}: '{Input}' -> '{Match}' (score: {Score}, margin: {Margin} < {MinMargin})",
                _indexName, input, bestMatchedAlias, bestScore, bestScore - secondBestScore, 5);
            return null;
        }

        // The sixth argument, left null here, is the display name slot that ResolveFuzzy fills in
        // later.
        return new CatalogFuzzyMatch(bestEntry.EntityId, bestEntry.Alias, bestOriginalAlias, bestScore, secondBestScore, null, bestVariant);
    }
    /// <summary>
    /// Both aliases and input go through the same normalization, so the exact and fuzzy comparisons
    /// above compare like with like.
    /// </summary>
    private static string NormalizeText(string text) => OcrText.Normalize(text);
}

/// <summary>
/// Variant is null for plain aliases. It is set only for mode variant aliases and for language-pack
/// aliases that carry a variant.
/// </summary>
internal record FuzzyIndexEntry(string EntityId, string Alias, string OriginalAlias, string? Variant = null);
