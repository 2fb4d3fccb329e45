/*
 * Loads game catalogs through the inherited content provider and keeps, per game, an indexed copy
 * enriched with language-pack aliases. Text is resolved to playlists, modes or maps by a cascade:
 * exact id, alias, folded form, then fuzzy scoring of display names, detection patterns and pack
 * aliases. Async methods load and index a catalog on first use, while the synchronous lookups only
 * read `_indexedCatalogs` and return null until some async call has filled it. Catalog content
 * changes and language-pack changes rebuild the cached index and raise `CatalogChanged`. A timer
 * trims the shared cache of compiled detection regexes.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Common;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Content.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;

public sealed class GameCatalogProvider : ContentProvider<GameCatalog>, ICatalogProvider
{
    private readonly ILogger<GameCatalogProvider> _logger;
    private readonly IOptions<GameCatalogOptions> _catalogOptions;
    /// <summary>
    /// Keyed case-insensitively, like `GameIdToContentKey`, so "CS2" and "cs2" share one indexed
    /// entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, IndexedCatalog> _indexedCatalogs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by the regex text with its slashes stripped. `LastAccessedAt` is a monotonic timestamp
    /// in 100 ns units, refreshed on every hit, so cleanup can tell stale patterns from ones still
    /// in use.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Regex Regex, long LastAccessedAt)> _regexCache = new();
    private readonly IClock _clock;
    /// <summary>
    /// Cleanup does nothing at or below this count. Above it, it trims toward 500 entries.
    /// </summary>
    private const int MaxRegexCacheSize = 1000;
    /// <summary>
    /// Every folded match gets this fixed score, however close the folded text actually was.
    /// </summary>
    private const double FoldedMatchConfidence = 0.9;
    private readonly Timer _regexCacheCleanupTimer;
    private readonly ILanguagePackProvider _languagePacks;

    /// <summary>
    /// Compared case-insensitively against a mode's `Category` and a map's `Size` in
    /// `GetGroundWarMarker`.
    /// </summary>
    internal const string GroundWar = "ground_war";

    /// <summary>
    /// Only these game ids have catalogs. Any other id makes every lookup return null, false or
    /// empty. Each content key's name is the same string as its game id.
    /// </summary>
    private static readonly Dictionary<string, ContentKey> GameIdToContentKey = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cod-bo6"] = ContentKey.Create(ContentType.Catalog, "cod-bo6"),
        ["cod-bo7"] = ContentKey.Create(ContentType.Catalog, "cod-bo7"),
        ["cod-mw4"] = ContentKey.Create(ContentType.Catalog, "cod-mw4"),
        ["cod-wz"]  = ContentKey.Create(ContentType.Catalog, "cod-wz"),
        ["cs2"]     = ContentKey.Create(ContentType.Catalog, "cs2"),
        ["valorant"] = ContentKey.Create(ContentType.Catalog, "valorant")
    };

    public GameCatalogProvider(
        ILogger<GameCatalogProvider> logger,
        IOptions<ContentProviderOptions> options,
        IOptions<GameCatalogOptions> catalogOptions,
        IEnumerable<IContentFetcher> fetchers,
        IContentValidator<GameCatalog> validator,
        IClock clock,
        ILanguagePackProvider? languagePacks = null)
        : base(logger, fetchers, validator, options, ContentJson.CreateOptions())
    {
        _logger = logger;
        _catalogOptions = catalogOptions;
        _clock = clock;
        // Without an injected provider, packs come only from the embedded set.
        _languagePacks = languagePacks ?? LanguagePackProvider.EmbeddedOnly(null);
        _languagePacks.PacksChanged += OnLanguagePacksChanged;
        ContentChanged += OnCatalogContentChanged;
        // First fires five minutes after construction, then every five minutes, on a thread-pool
        // thread.
        _regexCacheCleanupTimer = new Timer(_ => CleanupRegexCache(), null,
            TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// Raised both when catalog content changes and when language packs change for an already
    /// indexed game.
    /// </summary>
    public event EventHandler<CatalogChangedEventArgs>? CatalogChanged;

    /// <summary>
    /// Loads and indexes on first call and returns the cached index afterwards. The check and the
    /// add are not atomic. Two concurrent first calls may both load and build. `TryAdd` keeps
    /// whichever was stored first, but each caller still returns the instance it built itself.
    /// </summary>
    public async ValueTask<IndexedCatalog?> GetCatalogAsync(string gameId, CancellationToken ct = default)
    {
        // A null or empty id returns null without the warning logged for unknown ids.
        if (string.IsNullOrEmpty(gameId))
        {
            return null;
        }

        if (!GameIdToContentKey.TryGetValue(gameId, out var contentKey))
        {
            _logger.LogWarning("No catalog configured for game {GameId}", gameId);
            return null;
        }

        // Check if already indexed
        if (_indexedCatalogs.TryGetValue(gameId, out var indexed))
        {
            _logger.LogDebug("Catalog for {GameId} already indexed, returning cached version", gameId);
            return indexed;
        }

        // Load and index
        _logger.LogDebug("Loading catalog for {GameId} with key {ContentKey}", gameId, contentKey);
        var catalog = await GetContentAsync(contentKey, ct);
        if (catalog is null)
        {
            _logger.LogWarning("Failed to load catalog for {GameId} with key {ContentKey}", gameId, contentKey);
            return null;
        }

        _logger.LogInformation("Successfully loaded catalog for {GameId} with key {ContentKey}, version: {Version}",
                              gameId, contentKey, catalog.CatalogVersion);

        var newIndexed = BuildIndexed(gameId, catalog);
        // A rebuilt index from a change handler may already sit here, in which case this entry is
        // not stored.
        _indexedCatalogs.TryAdd(gameId, newIndexed);

        return newIndexed;
    }

    /// <summary>
    /// When the game has no packs, the index is built without an alias vocabulary. Otherwise the
    /// pack vocabulary is built against this catalog. Entries it rejects are collected in `issues`
    /// and logged one by one, and indexing still proceeds with the aliases that were accepted.
    /// </summary>
    private IndexedCatalog BuildIndexed(string gameId, GameCatalog catalog)
    {
        var packs = _languagePacks.GetPacks(gameId);
        if (packs.Count == 0)
        {
            return new IndexedCatalog(catalog, null);
        }

        var issues = new List<LanguagePackIssue>();
        var aliases = LanguagePackVocabulary.Build(catalog, packs.Select(p => p.Pack), issues);
        foreach (var issue in issues)
        {
            _logger.LogWarning(
                "Language pack entry left out of catalog {GameId} {Version}: {Issue}",
                gameId, catalog.CatalogVersion, issue);
        }

        _logger.LogInformation(
            "Catalog {GameId} {Version} takes {AliasCount} language pack aliases ({Languages})",
            gameId, catalog.CatalogVersion, aliases.Count,
            string.Join(", ", packs.Select(p => p.Pack.Language)));

        return new IndexedCatalog(catalog, aliases);
    }

    /// <summary>
    /// Rebuilds only games that the event concerns and that are already indexed. Games not yet
    /// loaded pick up the new packs when `BuildIndexed` runs on their first load.
    /// </summary>
    private void OnLanguagePacksChanged(object? sender, LanguagePacksChangedEventArgs e)
    {
        foreach (var (gameId, contentKey) in GameIdToContentKey)
        {
            if (!e.Concerns(gameId) || !_indexedCatalogs.ContainsKey(gameId))
            {
                continue;
            }

            // Uses the synchronous base accessor, so a game whose content is not available right
            // now is skipped rather than loaded.
            var catalog = GetContent(contentKey);
            if (catalog is null)
            {
                continue;
            }

            _indexedCatalogs[gameId] = BuildIndexed(gameId, catalog);
            var provenance = GetProvenance(contentKey);
            // The catalog itself did not change, so the old and new versions passed are the same.
            // The source falls back to `Embedded` when there is no provenance.
            CatalogChanged?.Invoke(this, new CatalogChangedEventArgs(
                gameId, provenance?.Version, provenance?.Version, provenance?.Source ?? ContentSource.Embedded));
        }
    }

    public bool IsLoaded(string gameId)
    {
        if (!GameIdToContentKey.TryGetValue(gameId, out var contentKey))
        {
            return false;
        }

        // Delegates to the base overload by content key. This reflects the content state, not
        // whether `_indexedCatalogs` holds an entry.
        return IsLoaded(contentKey);
    }

    public string? GetCatalogVersion(string gameId)
    {
        if (!GameIdToContentKey.TryGetValue(gameId, out var contentKey))
        {
            return null;
        }

        return GetVersion(contentKey);
    }

    public (int MinSchemaVersion, int MaxSchemaVersion) GetSupportedSchemaRange()
    {
        return (_catalogOptions.Value.MinSchemaVersion, _catalogOptions.Value.MaxSchemaVersion);
    }

    public async ValueTask<CatalogMatch?> ResolveAsync(
        string input, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any, CancellationToken ct = default)
    {
        var indexed = await GetCatalogAsync(gameId, ct);
        if (indexed is null)
        {
            return null;
        }

        return ResolveInternal(input, indexed, kind);
    }

    /// <summary>
    /// Never loads. It returns null until `GetCatalogAsync` or another async method has indexed the
    /// game.
    /// </summary>
    public CatalogMatch? Resolve(string input, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any)
    {
        if (!_indexedCatalogs.TryGetValue(gameId, out var indexed))
        {
            return null;
        }

        return ResolveInternal(input, indexed, kind);
    }

    /// <summary>
    /// Inputs that resolve to nothing are dropped. The result can therefore be shorter than
    /// `inputs`, and its positions do not line up with them.
    /// </summary>
    public async ValueTask<IReadOnlyList<CatalogMatch>> ResolveManyAsync(
        IEnumerable<string> inputs, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any, CancellationToken ct = default)
    {
        var indexed = await GetCatalogAsync(gameId, ct);
        if (indexed is null)
        {
            return Array.Empty<CatalogMatch>();
        }

        var results = new List<CatalogMatch>();
        foreach (var input in inputs)
        {
            var match = ResolveInternal(input, indexed, kind);
            if (match is not null)
            {
                results.Add(match);
            }
        }
        
        return results;
    }

    public async ValueTask<string?> GetDisplayNameAsync(
        string stableId, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any, CancellationToken ct = default)
    {
        var indexed = await GetCatalogAsync(gameId, ct);
        return indexed?.GetDisplayName(stableId, kind);
    }

    public string? GetDisplayName(string stableId, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any)
    {
        if (!_indexedCatalogs.TryGetValue(gameId, out var indexed))
        {
            return null;
        }

        return indexed.GetDisplayName(stableId, kind);
    }

    /// <summary>
    /// Like the other synchronous score helpers, this depends on the game already being indexed.
    /// </summary>
    public int? GetModeMaxScore(string modeId, string gameId)
    {
        return TryResolveMode(modeId, gameId)?.MaxScore;
    }

    /// <summary>
    /// `ScoreLimits` keys are mode ids. The mode argument is first resolved to its canonical id, so
    /// a display name or alias still finds its limit. Keys are trimmed and compared
    /// case-insensitively, and the first matching key wins.
    /// </summary>
    public int? GetMapScoreLimit(string mapId, string modeId, string gameId)
    {
        var map = TryResolveMap(mapId, gameId);
        if (map?.ScoreLimits is not { Count: > 0 } limits)
        {
            return null;
        }

        var mode = TryResolveMode(modeId, gameId);
        if (mode is null)
        {
            return null;
        }

        foreach (var (key, value) in limits)
        {
            if (string.Equals(key?.Trim(), mode.Id, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        return null;
    }

    public string? GetModeScoreKind(string modeId, string gameId)
    {
        return TryResolveMode(modeId, gameId)?.ScoreKind;
    }

    /// <summary>
    /// Finds the override entry for the resolved mode. The override value is itself resolved as a
    /// mode, and its canonical id is returned. A value that does not resolve is skipped, and the
    /// loop keeps looking.
    /// </summary>
    public string? GetMapModeOverride(string mapId, string modeId, string gameId)
    {
        var map = TryResolveMap(mapId, gameId);
        if (map?.ModeOverrides is not { Count: > 0 } overrides)
        {
            return null;
        }

        var mode = TryResolveMode(modeId, gameId);
        if (mode is null)
        {
            return null;
        }

        foreach (var (key, raw) in overrides)
        {
            if (string.Equals(key?.Trim(), mode.Id, StringComparison.OrdinalIgnoreCase) &&
                TryResolveMode(raw, gameId) is { } resolved)
            {
                return resolved.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// The Ground War commitment behind a mode, or one implied by a map that only exists
    /// in Ground War; <c>null</c> if neither says so.
    /// </summary>
    public string? GetGroundWarMarker(string mapId, string modeId, string gameId)
    {
        // The mode is checked first, so when both the mode and the map qualify, the returned
        // marker names the mode.
        if (!string.IsNullOrWhiteSpace(modeId) &&
            TryResolveMode(modeId, gameId) is { } mode &&
            string.Equals(mode.Category, GroundWar, StringComparison.OrdinalIgnoreCase))
        {
            return $"mode {mode.Id}";
        }

        if (!string.IsNullOrWhiteSpace(mapId) &&
            TryResolveMap(mapId, gameId) is { } map &&
            string.Equals(map.Size, GroundWar, StringComparison.OrdinalIgnoreCase))
        {
            return $"map {map.Id}";
        }

        return null;
    }


    /// <summary>
    /// Tries three steps in turn: a direct `MapsById` lookup, then the text lowercased with all
    /// spaces removed (" Shoot House" becomes "shoothouse") looked up in `NormalizedToId`, then the
    /// folded form. `NormalizedToId` is shared across kinds, so the id it yields must still be
    /// found in `MapsById`.
    /// </summary>
    private MapDefinition? TryResolveMap(string mapId, string gameId)
    {
        if (string.IsNullOrWhiteSpace(mapId) || !_indexedCatalogs.TryGetValue(gameId, out var indexed))
        {
            return null;
        }

        if (indexed.MapsById.TryGetValue(mapId, out var map))
        {
            return map;
        }

        var normalized = mapId.Trim().ToLowerInvariant().Replace(" ", string.Empty);
        if (indexed.NormalizedToId.TryGetValue(normalized, out var id) && indexed.MapsById.TryGetValue(id, out map))
        {
            return map;
        }

        if (indexed.TryResolveFolded(mapId, CatalogEntityKind.Map, out var foldedId) &&
            indexed.MapsById.TryGetValue(foldedId, out map))
        {
            return map;
        }

        return null;
    }

    /// <summary>
    /// Same three-step lookup as `TryResolveMap`, checked against `ModesById` instead.
    /// </summary>
    private ModeDefinition? TryResolveMode(string modeId, string gameId)
    {
        if (string.IsNullOrWhiteSpace(modeId) || !_indexedCatalogs.TryGetValue(gameId, out var indexed))
        {
            return null;
        }

        if (indexed.ModesById.TryGetValue(modeId, out var mode))
        {
            return mode;
        }

        var normalized = modeId.Trim().ToLowerInvariant().Replace(" ", string.Empty);
        if (indexed.NormalizedToId.TryGetValue(normalized, out var id) && indexed.ModesById.TryGetValue(id, out mode))
        {
            return mode;
        }

        if (indexed.TryResolveFolded(modeId, CatalogEntityKind.Mode, out var foldedId) &&
            indexed.ModesById.TryGetValue(foldedId, out mode))
        {
            return mode;
        }

        return null;
    }

    /// <summary>
    /// Stages run from strict to loose, and the first one that produces a match ends the search.
    /// Only the fuzzy stage compares scores. A candidate there must score strictly above
    /// `MinFuzzyScore`.
    /// </summary>
    private CatalogMatch? ResolveInternal(string input, IndexedCatalog catalog, CatalogEntityKind kind)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // Only trimmed and lowercased. The folded stage and the pack-alias scoring receive the raw
        // `input` and apply their own normalisation.
        var normalized = input.Trim().ToLowerInvariant();

        // Exact match by ID
        var exact = catalog.TryResolveExact(normalized, kind);
        if (exact is not null)
        {
            return exact;
        }

        // Alias match
        var aliasMatch = catalog.TryResolveAlias(normalized, kind);
        if (aliasMatch is not null)
        {
            return aliasMatch;
        }

        // Folded match
        var folded = TryResolveFolded(catalog, input, kind);
        if (folded is not null)
        {
            return folded;
        }

        // Fuzzy matching
        var results = new List<(CatalogMatch match, double score)>();

        if (kind is CatalogEntityKind.Any or CatalogEntityKind.Playlist)
        {
            foreach (var playlist in catalog.Source.Playlists)
            {
                // Takes whichever is higher: the entity's own names and patterns, or its
                // language-pack aliases.
                var score = Math.Max(
                    CalculateFuzzyScore(normalized, playlist.DisplayName, playlist.DetectionPatterns),
                    PackAliasScore(catalog, CatalogEntityKind.Playlist, playlist.Id, input));
                if (score > _catalogOptions.Value.MinFuzzyScore)
                {
                    results.Add((new CatalogMatch(playlist.Id, playlist.DisplayName, CatalogEntityKind.Playlist, score), score));
                }
            }
        }

        if (kind is CatalogEntityKind.Any or CatalogEntityKind.Mode)
        {
            foreach (var mode in catalog.Source.Modes)
            {
                var score = Math.Max(
                    CalculateFuzzyScore(normalized, mode.DisplayName, mode.DetectionPatterns),
                    PackAliasScore(catalog, CatalogEntityKind.Mode, mode.Id, input));
                if (score > _catalogOptions.Value.MinFuzzyScore)
                {
                    results.Add((new CatalogMatch(mode.Id, mode.DisplayName, CatalogEntityKind.Mode, score), score));
                }
            }
        }

        if (kind is CatalogEntityKind.Any or CatalogEntityKind.Map)
        {
            foreach (var map in catalog.Source.Maps)
            {
                var score = Math.Max(
                    CalculateFuzzyScore(normalized, map.DisplayName, map.DetectionPatterns),
                    PackAliasScore(catalog, CatalogEntityKind.Map, map.Id, input));
                if (score > _catalogOptions.Value.MinFuzzyScore)
                {
                    results.Add((new CatalogMatch(map.Id, map.DisplayName, CatalogEntityKind.Map, score), score));
                }
            }
        }

        // `OrderByDescending` is stable. On equal scores the earliest candidate wins: playlists
        // before modes before maps, and catalog order within each.
        return results.OrderByDescending(m => m.score).Select(m => m.match).FirstOrDefault();
    }

    /// <summary>
    /// A folded hit yields only an id. It is checked against playlists, then modes, then maps. With
    /// `Any`, an id present in several tables therefore resolves as a playlist.
    /// </summary>
    private static CatalogMatch? TryResolveFolded(IndexedCatalog catalog, string input, CatalogEntityKind kind)
    {
        if (!catalog.TryResolveFolded(input, kind, out var id))
        {
            return null;
        }

        if (kind is CatalogEntityKind.Any or CatalogEntityKind.Playlist &&
            catalog.PlaylistsById.TryGetValue(id, out var playlist))
        {
            return new CatalogMatch(playlist.Id, playlist.DisplayName, CatalogEntityKind.Playlist, FoldedMatchConfidence);
        }

        if (kind is CatalogEntityKind.Any or CatalogEntityKind.Mode &&
            catalog.ModesById.TryGetValue(id, out var mode))
        {
            return new CatalogMatch(mode.Id, mode.DisplayName, CatalogEntityKind.Mode, FoldedMatchConfidence);
        }

        if (kind is CatalogEntityKind.Any or CatalogEntityKind.Map &&
            catalog.MapsById.TryGetValue(id, out var map))
        {
            return new CatalogMatch(map.Id, map.DisplayName, CatalogEntityKind.Map, FoldedMatchConfidence);
        }

        return null;
    }

    /// <summary>
    /// Best score of the entity's language-pack aliases against the OCR'd text, if any pack is
    /// indexed at all — the common case returns before the normaliser is paid for.
    /// </summary>
    private double PackAliasScore(IndexedCatalog catalog, CatalogEntityKind kind, string entityId, string input)
    {
        if (catalog.PackAliases.Count == 0)
        {
            return 0;
        }

        // The input is normalised once. Each alias is normalised again on every call.
        var text = OcrText.Normalize(input);
        var best = 0.0;
        foreach (var alias in catalog.PackAliasesOf(kind, entityId))
        {
            best = Math.Max(best, CalculateStringSimilarity(text, OcrText.Normalize(alias.Text)));
        }
        return best;
    }

    /// <summary>
    /// Anything shaped like /pattern/ is a regex; anything else is scored as a
    /// case-insensitive literal string. Keeping the two channels separate means a malformed
    /// literal is just a useless string, never an exception.
    /// </summary>
    private double CalculateFuzzyScore(string input, string displayName, List<string>? patterns)
    {
        // The display-name score is always added, and a regex that does not match contributes
        // nothing rather than 0. Matched regexes count as a perfect 1.0.
        var scores = new List<double>();

        var displayScore = CalculateStringSimilarity(input, displayName.ToLowerInvariant());
        scores.Add(displayScore);

        if (patterns != null)
        {
            foreach (var pattern in patterns)
            {
                if (pattern.StartsWith('/') && pattern.EndsWith('/'))
                {
                    var regexPattern = pattern.Substring(1, pattern.Length - 2);
                    var regex = GetOrCreateRegex(regexPattern);
                    // `input` is already lowercased and trimmed. `IgnoreCase` also covers
                    // uppercase in the pattern.
                    if (regex.IsMatch(input))
                    {
                        scores.Add(1.0);
                    }
                }
                else
                {
                    var patternScore = CalculateStringSimilarity(input, pattern.ToLowerInvariant());
                    scores.Add(patternScore);
                }
            }
        }

        if (scores.Count == 0)
        {
            return 0;
        }

        return scores.Max();
    }

    /// <summary>
    /// Scores run from 0.0 to 1.0. Equal strings score 1.0, and containment either way scores 0.8.
    /// Otherwise the score is one minus the edit distance over the longer length. For example,
    /// "nuketown" against "nuketwon" has distance 2 over length 8, giving 0.75. When either string
    /// is empty, the equality or containment checks return first, so the division never sees a zero
    /// length.
    /// </summary>
    private double CalculateStringSimilarity(string a, string b)
    {
        if (a == b)
        {
            return 1.0;
        }

        if (a.Contains(b) || b.Contains(a))
        {
            return 0.8;
        }

        var distance = LevenshteinDistance(a, b);
        var maxLength = Math.Max(a.Length, b.Length);
        var similarity = 1.0 - (double)distance / maxLength;

        return similarity;
    }

    /// <summary>
    /// Classic full-table dynamic programming over insert, delete and substitute, each costing 1.
    /// Memory and time grow with the product of the two lengths. A transposition counts as two
    /// substitutions.
    /// </summary>
    private int LevenshteinDistance(string a, string b)
    {
        var len1 = a.Length;
        var len2 = b.Length;
        var dp = new int[len1 + 1, len2 + 1];

        if (len1 == 0) return len2;
        if (len2 == 0) return len1;

        for (int i = 0; i <= len1; i++) dp[i, 0] = i;
        for (int j = 0; j <= len2; j++) dp[0, j] = j;

        for (int i = 1; i <= len1; i++)
        {
            for (int j = 1; j <= len2; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                dp[i, j] = Math.Min(
                    Math.Min(dp[i - 1, j] + 1, dp[i, j - 1] + 1),
                    dp[i - 1, j - 1] + cost);
            }
        }

        return dp[len1, len2];
    }

    private Regex GetOrCreateRegex(string pattern)
    {
        if (_regexCache.TryGetValue(pattern, out var cached))
        {
            // Refreshes the timestamp so a pattern in active use survives cleanup.
            _regexCache[pattern] = (cached.Regex, _clock.MonotonicTimestamp100ns);
            return cached.Regex;
        }

        // An invalid pattern throws `ArgumentException` here, and the exception propagates out of
        // the resolve call that triggered it. Two threads may compile the same pattern at once.
        // `TryAdd` keeps the first, and the other instance is simply returned uncached.
        var regex = new Regex(pattern,
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        _regexCache.TryAdd(pattern, (regex, _clock.MonotonicTimestamp100ns));
        return regex;
    }

    /// <summary>
    /// Removes only entries idle for more than 600 seconds, up to `Count - 500` of them. With 1200
    /// entries of which 900 are idle, 700 are removed, leaving 500. Recently used entries are never
    /// removed, so the cache can remain above 1000.
    /// </summary>
    private void CleanupRegexCache()
    {
        if (_regexCache.Count <= MaxRegexCacheSize)
        {
            return;
        }

        try
        {
            var cutoff = _clock.MonotonicTimestamp100ns - Shared.Application.Time.TimeUnits.Seconds100ns(600);
            var toRemove = _regexCache
                .Where(kvp => kvp.Value.LastAccessedAt < cutoff)
                .Take(_regexCache.Count - 500)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in toRemove)
            {
                _regexCache.TryRemove(key, out _);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cleaning regex cache");
        }
    }

    private void OnCatalogContentChanged(object? sender, ContentChangedEventArgs<GameCatalog> e)
    {
        // Reverse lookup by linear scan over the fixed map. Keys of content this provider does not
        // map to a game are ignored.
        var gameId = GameIdToContentKey.FirstOrDefault(kvp => kvp.Value.Equals(e.Key)).Key;
        if (string.IsNullOrEmpty(gameId))
        {
            return; 
        }

        // The old index is removed first, so if the new content is null the game is left
        // unindexed. Later lookups then go back through a load.
        _indexedCatalogs.TryRemove(gameId, out _);
        if (e.NewContent is not null)
        {
            var indexed = BuildIndexed(gameId, e.NewContent);
            _indexedCatalogs[gameId] = indexed;
        }

        // Raised even when the new content is null, carrying the previous and new provenance
        // versions.
        CatalogChanged?.Invoke(this, new CatalogChangedEventArgs(
            gameId,
            e.OldProvenance?.Version,
            e.NewProvenance.Version,
            e.NewProvenance.Source));
    }
    
    protected override string ExtractVersion(GameCatalog content)
    {
        // Catalogs without a `CatalogVersion` are reported as "1.0".
        return content.CatalogVersion ?? "1.0";
    }

    protected override ContentType GetContentType()
    {
        return ContentType.Catalog;
    }

    /// <summary>
    /// Stops the cleanup timer and detaches from the base class's content events.
    /// </summary>
    public void Dispose()
    {
        _regexCacheCleanupTimer?.Dispose();
        ContentChanged -= OnCatalogContentChanged;
    }
}
