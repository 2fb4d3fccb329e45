/*
 * Loads per-game detection policy JSON through the base content provider, validates it, and
 * compiles it for one detection context (aspect ratio, vertical resolution, locale), caching each
 * compiled result under a "game:aspect:resolution:locale" key. Game ids are lowercased and mapped
 * through a fixed table to content keys, and ids missing from the table yield null, false or 0.
 * The compiled cache is bounded by insertion order. It is cleared per game when that game's policy
 * content or language packs change, and a content change also raises PolicyChanged. The
 * synchronous lookups only read the cache, so a context must first be compiled by GetPolicyAsync
 * or PrewarmAsync.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Content.Infrastructure;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Provider for loading and compiling game detection policies.
/// </summary>
public sealed class DetectionPolicyContentProvider
    : ContentProvider<DetectionPolicyJson>, IDetectionPolicyProvider
{
    /// <summary>
    /// Only these game ids resolve to policy content. The keys double as the game prefix of
    /// compiled cache keys, and the reverse lookups from a content key back to a game id scan this
    /// table's values.
    /// </summary>
    private static readonly Dictionary<string, ContentKey> GameIdToContentKey = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cod-bo6"] = ContentKey.Create(ContentType.DetectionPolicy, "cod-bo6"),
        ["cod-bo7"] = ContentKey.Create(ContentType.DetectionPolicy, "cod-bo7"),
        ["cod-mw4"] = ContentKey.Create(ContentType.DetectionPolicy, "cod-mw4"),
        ["cod-wz"] = ContentKey.Create(ContentType.DetectionPolicy, "cod-wz"),
        ["cs2"] = ContentKey.Create(ContentType.DetectionPolicy, "cs2"),
        ["valorant"] = ContentKey.Create(ContentType.DetectionPolicy, "valorant"),
    };

    private readonly ILogger<DetectionPolicyContentProvider> _logger;
    private readonly IOptions<DetectionPolicyOptions> _policyOptions;
    private readonly PolicyCompiler _compiler;
    private readonly PolicyValidator _policyValidator;
    private readonly ILanguagePackProvider _languagePacks;

    /// <summary>
    /// Maps a context key to its compiled policy, and _compiledOrder records the insertion order
    /// used for eviction.
    /// </summary>
    private readonly ConcurrentDictionary<string, CompiledDetectionPolicy> _compiledCache = new();
    private readonly ConcurrentQueue<string> _compiledOrder = new();

    public DetectionPolicyContentProvider(
        ILogger<DetectionPolicyContentProvider> logger,
        IOptions<ContentProviderOptions> options,
        IOptions<DetectionPolicyOptions> policyOptions,
        IEnumerable<IContentFetcher> fetchers,
        IContentValidator<DetectionPolicyJson> validator,
        PolicyCompiler compiler,
        PolicyValidator policyValidator,
        ILanguagePackProvider? languagePacks = null)
        : base(logger, fetchers, validator, options, ContentJson.CreateOptions())
    {
        _logger = logger;
        _policyOptions = policyOptions;
        _compiler = compiler;
        _policyValidator = policyValidator;
        _languagePacks = languagePacks ?? LanguagePackProvider.EmbeddedOnly();

        // Both subscriptions are removed again in Dispose.
        _languagePacks.PacksChanged += OnLanguagePacksChanged;
        ContentChanged += OnPolicyContentChanged;
    }

    /// <summary>
    /// Language-pack match patterns for one game: alternates per
    /// normalization pattern id, taken from the game's loaded packs.
    /// </summary>
    private IReadOnlyDictionary<string, IReadOnlyList<string>> LanguagePatterns(string gameId)
        => LanguagePackVocabulary.PatternAlternates(
            _languagePacks.GetPacks(gameId).Select(p => p.Pack));

    /// <summary>
    /// Drop every compiled policy of each game concerned by a language pack change.
    /// </summary>
    private void OnLanguagePacksChanged(object? sender, LanguagePacksChangedEventArgs e)
    {
        // Only games in the fixed table that the change concerns are cleared, so every context
        // entry of each such game is recompiled on next request.
        foreach (var gameId in GameIdToContentKey.Keys.Where(e.Concerns))
            ClearCompiledCache(Canonical(gameId));
    }

    /// <summary>
    /// Raised only when a content change carries non-null new content, after that game's compiled
    /// entries are already gone.
    /// </summary>
    public event EventHandler<PolicyChangedEventArgs>? PolicyChanged;

    public async ValueTask<CompiledDetectionPolicy?> GetPolicyAsync(
        string gameId,
        DetectionContext context,
        CancellationToken ct = default)
    {
        _logger.LogDebug("Getting detection policy for gameId '{GameId}'", gameId);
        var canonicalGameId = Canonical(gameId);

        if (!TryResolveContentKey(canonicalGameId, out var contentKey))
        {
            _logger.LogWarning("Failed to map gameId '{GameId}' to detection policy content key", gameId);
            return default;
        }

        // For example, "cs2" with AspectRatio "16:9", VerticalResolution 1080 and Locale "en-US"
        // gives "cs2:16:9:1080:en-US".
        var contextKey = CreateContextKey(canonicalGameId, context);
        _logger.LogDebug("Context key for compiled cache: {ContextKey}", contextKey);
        // A hit returns without reloading. Content and language-pack changes clear the affected
        // entries, so a hit is compiled from the currently loaded content.
        if (_compiledCache.TryGetValue(contextKey, out var cached))
        {
            _logger.LogDebug("Found compiled policy in cache for {GameId} with context key {ContextKey}", gameId, contextKey);
            return cached;
        }

        _logger.LogDebug("Loading detection policy for {GameId} with content key {ContentKey}", gameId, contentKey);
        var policy = await this.GetContentAsync(contentKey, ct);
        if (policy == null)
        {
            _logger.LogWarning("Failed to load detection policy for {GameId} with content key {ContentKey}", gameId, contentKey);
            return default;
        }

        _logger.LogInformation("Successfully loaded detection policy for {GameId}, version: {Version}, schema: {Schema}",
            gameId, policy.PolicyVersion, policy.SchemaVersion);

        // Validate before compiling
        var result = Validate(policy);
        // A policy that fails validation is neither compiled nor cached, so each later call loads
        // and validates it again.
        if (!result.IsValid)
        {
            _logger.LogWarning("Detection policy validation failed for {GameId}: {Errors}",
                gameId, result.FailureReason);
            return default;
        }

        _logger.LogDebug("Policy validation successful for {GameId}, compiling with context", gameId);

        try
        {
            // The content hash comes from the provenance of the loaded content (null when none is
            // recorded) and is passed along with the game's language-pack patterns.
            var compiled = _compiler.Compile(
                policy,
                context,
                base.GetProvenance(contentKey)?.ContentHash,
                LanguagePatterns(canonicalGameId));
            if (compiled != null)
            {
                _logger.LogInformation("Successfully compiled detection policy for {GameId} with {RoiSetCount} ROI sets and {SemanticEventCount} semantic events",
                    gameId, compiled.RoiSetsByPhase?.Count ?? 0, compiled.SemanticEvents?.Count ?? 0);
                // If two calls compile the same key at once, PutCompiled keeps the first entry,
                // but each call still returns its own compiled instance.
                PutCompiled(contextKey, compiled);
            }
            else
            {
                _logger.LogWarning("Policy compiler returned null for {GameId}", gameId);
            }
            return compiled;
        }
        catch (Exception ex)
        {
            // Compiler exceptions are logged and turned into a null result, and nothing is cached.
            _logger.LogError(ex, "Failed to compile detection policy for {GameId}", gameId);
            return default;
        }
    }

    /// <summary>
    /// Cache-only lookup: it never loads or compiles, so it returns null until an async path has
    /// compiled this context.
    /// </summary>
    public CompiledDetectionPolicy? GetPolicy(string gameId, DetectionContext context)
    {
        var contextKey = CreateContextKey(Canonical(gameId), context);
        return _compiledCache.TryGetValue(contextKey, out var compiled) ? compiled : null;
    }

    public bool TryGetPolicy(
        string gameId,
        DetectionContext context,
        out CompiledDetectionPolicy? policy)
    {
        var contextKey = CreateContextKey(Canonical(gameId), context);
        return _compiledCache.TryGetValue(contextKey, out policy);
    }

    public async ValueTask<CompiledDetectionPolicy?> GetPolicyAsync(
        ContentKey key,
        DetectionContext context,
        CancellationToken ct = default)
    {
        // When no entry matches, FirstOrDefault yields a default pair whose Key is null, which is
        // the not-found signal.
        var gameId = GameIdToContentKey.FirstOrDefault(kvp => kvp.Value.Equals(key)).Key;
        if (gameId == null)
            return default;

        return await GetPolicyAsync(gameId, context, ct);
    }

    /// <summary>
    /// Reports whether the raw policy content is loaded, not whether any context has been compiled.
    /// </summary>
    public bool IsLoaded(string gameId)
    {
        if (!TryResolveContentKey(Canonical(gameId), out var key))
            return false;
        return base.IsLoaded(key);
    }

    public bool IsCompiledFor(string gameId, DetectionContext context)
    {
        var contextKey = CreateContextKey(Canonical(gameId), context);
        return _compiledCache.ContainsKey(contextKey);
    }

    public string? GetPolicyVersion(string gameId)
    {
        if (!TryResolveContentKey(Canonical(gameId), out var key))
            return default;
        return GetVersion(key);
    }

    public ContentProvenance? GetProvenance(string gameId)
    {
        if (!TryResolveContentKey(Canonical(gameId), out var key))
            return default;
        return base.GetProvenance(key);
    }

    public CompiledPolicyInfo? GetCompiledInfo(string gameId, DetectionContext context)
    {
        var contextKey = CreateContextKey(Canonical(gameId), context);
        if (_compiledCache.TryGetValue(contextKey, out var compiled))
        {
            return new CompiledPolicyInfo(
                PolicyVersion: compiled.PolicyVersion,
                NormalizationVersion: compiled.NormalizationPolicyVersion,
                ContentHash: compiled.ContentHash,
                CompiledAtUtc: compiled.CompiledAtUtc,
                TimeToLive: compiled.TimeToLive,
                Staleness: compiled.Staleness.TotalSeconds);
        }
        return null;
    }

    public ContentValidationResult ValidatePolicy(DetectionPolicyJson policy, string gameId)
    {
        return _policyValidator.Validate(policy);
    }

    public ContentValidationResult ValidateCompiled(CompiledDetectionPolicy policy)
    {
        // MinConfidence must lie in [0, 1]; for example, 1.2 fails as MalformedData.
        if (policy.Defaults.MinConfidence < 0 || policy.Defaults.MinConfidence > 1)
        {
            return ContentValidationResult.Failure(
                "Compiled policy defaults invalid",
                ContentValidationFailureKind.MalformedData);
        }

        return ContentValidationResult.Success();
    }

    public (string MinVersion, string MaxVersion) GetSupportedStrategyVersions()
    {
        return (_policyOptions.Value.MinStrategyVersion, _policyOptions.Value.MaxStrategyVersion);
    }

    public bool IsStrategyVersionSupported(string strategyVersion)
    {
        return _policyValidator.IsVersionCompatible(strategyVersion);
    }

    /// <summary>
    /// Loads the policy once, then compiles and caches it for each context. A failure in one
    /// context is logged and skipped, and the result counts the contexts that produced a compiled
    /// policy.
    /// </summary>
    public async Task<int> PrewarmAsync(
        string gameId,
        IEnumerable<DetectionContext> contexts,
        CancellationToken ct = default)
    {
        var canonicalGameId = Canonical(gameId);
        if (!TryResolveContentKey(canonicalGameId, out var contentKey))
            return 0;

        var policy = await this.GetContentAsync(contentKey, ct);
        if (policy == null)
            return 0;

        int prewarmed = 0;
        // Computed once and reused for every context of this game.
        var languagePatterns = LanguagePatterns(canonicalGameId);
        foreach (var context in contexts)
        {
            try
            {
                var compiled = _compiler.Compile(
                    policy,
                    context,
                    base.GetProvenance(contentKey)?.ContentHash,
                    languagePatterns);
                if (compiled != null)
                {
                    var contextKey = CreateContextKey(canonicalGameId, context);
                    PutCompiled(contextKey, compiled);
                    prewarmed++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to prewarm policy for {GameId} with context", gameId);
            }
        }

        return prewarmed;
    }

    public async Task<IReadOnlyDictionary<string, PolicyVersionInfo>> GetAllVersionsAsync(
        CancellationToken ct = default)
    {
        await Task.CompletedTask;

        var result = new Dictionary<string, PolicyVersionInfo>();
        // Lists every mapped game, loaded or not, and reports Source only for loaded ones.
        foreach (var (gameId, key) in GameIdToContentKey)
        {
            var version = GetVersion(key);
            var isLoaded = base.IsLoaded(key);
            result[gameId] = new PolicyVersionInfo(
                Version: version,
                IsLoaded: isLoaded,
                Source: isLoaded ? base.GetProvenance(key)?.Source : null);
        }
        return result;
    }

    public Task InvalidateCacheAsync(string gameId)
    {
        ClearCompiledCache(Canonical(gameId));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lowercasing makes lookups, context keys and cache prefixes agree regardless of the caller's
    /// casing.
    /// </summary>
    private static string Canonical(string gameId) => gameId.ToLowerInvariant();

    private static bool TryResolveContentKey(string canonicalGameId, out ContentKey contentKey)
    {
        return GameIdToContentKey.TryGetValue(canonicalGameId, out contentKey);
    }

    private string CreateContextKey(string gameId, DetectionContext context)
    {
        var parts = new List<string>
        {
            gameId,
            context.AspectRatio,
            context.VerticalResolution.ToString(),
            context.Locale
        };
        return string.Join(":", parts);
    }

    private void PutCompiled(string key, CompiledDetectionPolicy value)
    {
        // An existing key keeps its first value and is not enqueued again. Eviction then drops the
        // oldest inserted keys until the count fits; with the default limit of 100, the 101st
        // insert removes the first one.
        if (_compiledCache.TryAdd(key, value))
        {
            _compiledOrder.Enqueue(key);

            // Evict oldest if cache is too large
            while (_compiledCache.Count > _policyOptions.Value.MaxCompiledCacheSize &&
                   _compiledOrder.TryDequeue(out var oldKey))
            {
                _compiledCache.TryRemove(oldKey, out _);
            }
        }
    }

    private void ClearCompiledCache(string gameId)
    {
        // The trailing ":" keeps one game from matching another whose id merely starts with the
        // same letters; clearing "cs2" removes "cs2:16:9:1080:en-US".
        var keysToRemove = _compiledCache.Keys
            .Where(key => key.StartsWith(gameId + ":", StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var key in keysToRemove)
        {
            _compiledCache.TryRemove(key, out _);
        }
        _logger.LogDebug("Cleared {Count} compiled policies for game {GameId}", keysToRemove.Count, gameId);
    }

    private void OnPolicyContentChanged(object? sender, ContentChangedEventArgs<DetectionPolicyJson> e)
    {
        // Content keys that are not in the fixed table are ignored.
        var gameId = GameIdToContentKey.FirstOrDefault(kvp => kvp.Value.Equals(e.Key)).Key;
        if (gameId == null)
            return;

        // Clearing comes before the event, so a handler that calls GetPolicyAsync does not get a
        // policy compiled from the previous content.
        ClearCompiledCache(gameId);

        var policy = e.NewContent;
        PolicyChangeSummary? summary = null;
        // With null new content the cache is still cleared and the update is logged, but no
        // PolicyChanged event or summary is produced.
        if (policy != null)
        {
            summary = new PolicyChangeSummary(
                policy.PolicyVersion,
                policy.SchemaVersion,
                e.NewProvenance.ContentHash,
                policy.Rules?.Count ?? 0,
                policy.Keywords?.Count ?? 0,
                policy.Patterns?.Count ?? 0);

            PolicyChanged?.Invoke(this, new PolicyChangedEventArgs(
                gameId,
                e.OldProvenance,
                e.NewProvenance,
                e.VersionChange,
                summary));
        }

        _logger.LogInformation(
            "Detection policy updated for {GameId}: {OldVersion} -> {NewVersion}",
            gameId, e.OldProvenance?.Version, e.NewProvenance.Version);
    }

    /// <summary>
    /// A policy without PolicyVersion is reported as version "1.0".
    /// </summary>
    protected override string? ExtractVersion(DetectionPolicyJson content)
        => content.PolicyVersion ?? "1.0";

    protected override ContentType GetContentType() => ContentType.DetectionPolicy;

    /// <summary>
    /// Detaches the two handlers attached in the constructor, so the language-pack provider and
    /// base events no longer call into this instance.
    /// </summary>
    public void Dispose()
    {
        ContentChanged -= OnPolicyContentChanged;
        _languagePacks.PacksChanged -= OnLanguagePacksChanged;
    }
}
