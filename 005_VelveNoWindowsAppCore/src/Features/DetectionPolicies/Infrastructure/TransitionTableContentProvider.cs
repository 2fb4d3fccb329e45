using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Content.Infrastructure;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using System.Collections.Concurrent;
using TransitionTableModel = VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models.TransitionTable;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Provider for transition tables that handles game-specific phase transitions.
/// </summary>
public sealed class TransitionTableContentProvider : ContentProvider<TransitionTableJson>, IDisposable
{
    private readonly ILogger<TransitionTableContentProvider> _logger;
    
    // Cache for parsed transition tables
    private readonly ConcurrentDictionary<string, (TransitionTableJson JsonTable, TransitionTableModel DomainTable)> _tableCache = new();
    /// <summary>
    /// Guards the check-then-convert-then-store sequence so two callers for the same game cannot
    /// interleave between comparing the cached JSON and replacing the entry.
    /// </summary>
    private readonly object _tableCacheLock = new();

    /// <summary>
    /// The base class owns fetching, validation and the ContentChanged event; this type only adds
    /// per-game conversion and caching of the domain model.
    /// </summary>
    public TransitionTableContentProvider(
        ILogger<TransitionTableContentProvider> logger,
        IOptions<ContentProviderOptions> options,
        IEnumerable<IContentFetcher> fetchers,
        IContentValidator<TransitionTableJson> validator)
        : base(logger, fetchers, validator, options, ContentJson.CreateOptions())
    {
        _logger = logger;

        // Subscribe to content changes from the base class
        ContentChanged += OnTransitionTableChanged;
    }

    /// <summary>
    /// Gets the transition table for the specified game.
    /// </summary>
    /// <param name="gameId">Game identifier (e.g., "cod-bo6")</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>The transition table for the game, or null if not found</returns>
    public async ValueTask<Domain.Models.TransitionTable?> GetTransitionTableAsync(string gameId, CancellationToken ct = default)
    {
        _logger.LogDebug("Getting transition table for gameId '{GameId}'", gameId);

        // Resolve the game ID once. If it cannot be mapped to a valid content key
        // (blank, "unknown" sentinel, or an invalid identifier), there is no transition table
        // for it — report that as a miss rather than an error.
        if (!TryResolveKey(gameId, out var canonical, out var contentKey))
        {
            return null;
        }

        // The content key is built from the canonical id, so "BO6", "black ops 6" and "cod24-cod"
        // all share one key and one cache entry.
        var table = await GetContentAsync(contentKey, ct);

        if (table == null)
        {
            _logger.LogDebug("No transition table found for {GameId} with content key {ContentKey}", gameId, contentKey);
            return null;
        }

        // The cache is keyed by canonical id, but an entry counts only when the stored JSON is the
        // same object reference the base returned. A reload that yields a new instance forces a
        // fresh conversion even if the change event has not cleared the cache yet.
        lock (_tableCacheLock)
        {
            // Check cache first - if we have this exact JSON object cached, return the domain model
            if (_tableCache.TryGetValue(canonical, out var cached) && cached.JsonTable == table)
            {
                _logger.LogDebug("Found transition table in cache for {GameId}", canonical);
                return cached.DomainTable;
            }

            // Logged only on a cache miss, so it appears once per new JSON instance rather than on
            // every lookup.
            _logger.LogInformation("Successfully loaded transition table for {GameId}, version: {Version}",
                gameId, table.Version);

            // Convert to domain model
            var domainModel = ConvertToDomainModel(table);

            // Cache both the JSON and domain model
            _tableCache[canonical] = (table, domainModel);

            return domainModel;
        }
    }

    /// <summary>
    /// Resolves a (possibly non-canonical) game identifier to its canonical form and
    /// builds the matching content key. A "unknown"/blank/invalid id yields false.
    /// </summary>
    private bool TryResolveKey(string gameId, out string canonical, out ContentKey? contentKey)
    {
        contentKey = null;

        // Canonicalize never returns null. It returns "unknown" only for blank input, and
        // otherwise passes unrecognised names through lowercased, which is why ContentKey.Create
        // can still reject them below.
        canonical = GameIdCanonicalizer.Canonicalize(gameId);
        if (string.IsNullOrWhiteSpace(canonical) || canonical == "unknown")
        {
            _logger.LogWarning("Could not canonicalize gameId '{GameId}' for transition-table lookup", gameId);
            return false;
        }

        try
        {
            // ContentKey.Create throws ArgumentException for identifiers it will not accept. That
            // is treated as "no table for this game" so lookups never throw for odd game names.
            contentKey = ContentKey.Create(ContentType.TransitionTable, canonical);
            return true;
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex, "Canonical gameId '{Canonical}' (from '{GameId}') is not a valid content key identifier; no transition table available for this game", canonical, gameId);
            return false;
        }
    }

    /// <summary>
    /// Converts the JSON transition table to the domain model.
    /// </summary>
    private TransitionTableModel ConvertToDomainModel(TransitionTableJson json)
    {
        // Missing JSON fields get defaults rather than failing: version "1.0.0", empty game id,
        // empty lists and maps.
        var result = new TransitionTableModel
        {
            Version = json.Version ?? "1.0.0",
            GameId = json.GameId ?? string.Empty,
            Transitions = new List<PhaseTransition>(),
            DebounceSettings = new Dictionary<string, TransitionDebounce>()
        };

        // Convert phase transitions
        if (json.Transitions != null)
        {
            // A transition whose from or to phase is not a GamePhase name (case-insensitive) is
            // skipped with a warning. The rest of the table still loads, so one bad row only drops
            // that row.
            foreach (var transition in json.Transitions)
            {
                // Parse GamePhase enums
                if (Enum.TryParse<GamePhase>(transition.FromPhase, ignoreCase: true, out var fromPhase) &&
                    Enum.TryParse<GamePhase>(transition.ToPhase, ignoreCase: true, out var toPhase))
                {
                    result.Transitions.Add(new PhaseTransition
                    {
                        FromPhase = fromPhase,
                        EventId = transition.EventId ?? string.Empty,
                        ToPhase = toPhase,
                        Conditions = transition.Conditions ?? new Dictionary<string, string>(),
                        Priority = transition.Priority ?? 0
                    });
                }
                else
                {
                    _logger.LogWarning("Failed to parse phase transition: {From} -> {To}", 
                        transition.FromPhase, transition.ToPhase);
                }
            }
        }

        // Convert debounce settings
        if (json.DebounceSettings != null)
        {
            foreach (var (key, debounceJson) in json.DebounceSettings)
            {
                // Debounce defaults apply per field. A bare {} entry becomes a 5 s cooldown,
                // consistent events off, and a count of 2. A duplicate key cannot occur here
                // because the source is a dictionary.
                result.DebounceSettings[key] = new TransitionDebounce
                {
                    TransitionKey = key,
                    CooldownPeriod = TimeSpan.FromSeconds(debounceJson.CooldownPeriodSeconds ?? 5),
                    RequireConsistentEvents = debounceJson.RequireConsistentEvents ?? false,
                    ConsistentEventCount = debounceJson.ConsistentEventCount ?? 2
                };
            }
        }

        return result;
    }

    /// <summary>
    /// Handles content change events by invalidating cache.
    /// </summary>
    private void OnTransitionTableChanged(object? sender, ContentChangedEventArgs<TransitionTableJson> e)
    {
        // Simply clear the cache when content changes
        _tableCache.Clear();

        // The next lookup per game reconverts, since every entry was dropped, not just the changed
        // game's.
        _logger.LogInformation("Cleared transition table cache due to content change");
    }

    #region ContentProvider Abstract Implementations

    /// <summary>
    /// Extracts version from the transition table.
    /// </summary>
    protected override string ExtractVersion(TransitionTableJson content)
    {
        return content.Version ?? "1.0.0";
    }

    /// <summary>
    /// Gets the content type this provider serves.
    /// </summary>
    protected override ContentType GetContentType()
    {
        return ContentType.TransitionTable;
    }

    #endregion

    /// <summary>
    /// Declared with new, so callers holding this object through a base-class reference run only
    /// the base Dispose and skip the unsubscribe.
    /// </summary>
    public new void Dispose()
    {
        // Unsubscribe from our own event
        ContentChanged -= OnTransitionTableChanged;

        // Clear cached tables
        _tableCache.Clear();

        // Call base dispose
        base.Dispose();
    }
}
