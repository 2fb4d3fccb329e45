/*
 * Serves content of type T to callers from an in-memory cache, loading it on demand the first time
 * a key is requested. A load tries an override JSON file on disk when overrides are active, then
 * falls back to packaged content from the first fetcher that supports the key. Either result must
 * pass the validator before it is cached. Failures are recorded on the same cache entry so that
 * status queries can report them. A file watcher reloads changed override files for keys that are
 * already loaded. A timer polls the Policy Studio state and re-resolves every loaded key when that
 * state flips. Both paths raise ContentChanged, and Dispose cancels the shared token that stops
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Content.Infrastructure;

/// <summary>
/// Base implementation of the content provider pattern.
/// Handles caching, fail-safe loading, hot-reload, and change notifications.
/// </summary>
/// <typeparam name="T">The domain model type.</typeparam>
public abstract class ContentProvider<T> : IContentProvider<T>, IDisposable where T : class
{
    private readonly ILogger<ContentProvider<T>> _logger;
    /// <summary>
    /// Copied once at construction; the list order decides which fetcher LoadEmbeddedAsync uses,
    /// because only the first one supporting a key is ever asked.
    /// </summary>
    private readonly IReadOnlyList<IContentFetcher> _fetchers;
    private readonly IContentValidator<T> _validator;
    private readonly IOptions<ContentProviderOptions> _options;
    private readonly JsonSerializerOptions _jsonOptions;
    
    /// <summary>
    /// Keyed by ContentKey.GetCacheKey(), ignoring case. An entry can exist with null Content when
    /// every load for that key has failed, so a present entry does not mean loaded content.
    /// </summary>
    private readonly ConcurrentDictionary<string, ContentEntry> _content = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the in-flight load for each cache key so that concurrent misses await one task; each
    /// task removes its own entry when it finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<T>> _loadingTasks = new(StringComparer.OrdinalIgnoreCase);
    private readonly FileSystemWatcher? _overrideWatcher;
    /// <summary>
    /// Cancelled in Dispose; watcher and timer callbacks check it before starting work, and the
    /// debounce delay and reloads observe its token.
    /// </summary>
    private readonly CancellationTokenSource _shutdownCts = new();
    private bool _disposed;

    // Policy Studio session state: -1 unknown, 0 not running, 1 running.
    // Overrides are only trusted while Policy Studio is running.
    private int _studioSession = -1;
    /// <summary>
    /// Only created when overrides are guarded by Policy Studio; it fires first after one interval
    /// and then every interval.
    /// </summary>
    private readonly Timer? _studioSessionTimer;
    /// <summary>
    /// 0 or 1 flag that keeps timer checks from overlapping; it is set with Interlocked.Exchange
    /// and cleared in the check's finally block.
    /// </summary>
    private int _studioCheckRunning;

    /// <inheritdoc />
    public event EventHandler<ContentChangedEventArgs<T>>? ContentChanged;

    /// <summary>
    /// Mutable cache record; the AddOrUpdate delegates in UpdateContent and RecordError change its
    /// properties in place rather than replacing the object.
    /// </summary>
    private sealed class ContentEntry
    {
        public T? Content { get; set; }
        public ContentProvenance? Provenance { get; set; }
        public DateTimeOffset? LoadedAtUtc { get; set; }
        public string? LastError { get; set; }
        public DateTimeOffset? LastErrorAtUtc { get; set; }
        public int FailureCount { get; set; }
        
        public ContentEntry(T? content, ContentProvenance? provenance)
        {
            Content = content;
            Provenance = provenance;
            // An error-only entry (content null) has no load time, which GetStatus then reports as
            // null.
            LoadedAtUtc = content != null ? DateTimeOffset.UtcNow : null;
        }
    }
    
    /// <summary>
    /// Creates a new content provider.
    /// </summary>
    /// <param name="logger">Logger instance.</param>
    /// <param name="fetchers">All registered content fetchers (ordered by priority).</param>
    /// <param name="validator">Content validator.</param>
    /// <param name="options">Content provider configuration.</param>
    /// <param name="jsonOptions">
    /// JSON configuration for content load and override files. Defaults to
    /// <see cref="ContentJson.CreateOptions"/>.
    /// </param>
    protected ContentProvider(
        ILogger<ContentProvider<T>> logger,
        IEnumerable<IContentFetcher> fetchers,
        IContentValidator<T> validator,
        IOptions<ContentProviderOptions> options,
        JsonSerializerOptions? jsonOptions = null)
    {
        _logger = logger;
        _fetchers = fetchers.ToList();
        _validator = validator;
        _options = options;
        _jsonOptions = jsonOptions ?? ContentJson.CreateOptions();

        // Setup file watcher if overrides are enabled
        if (_options.Value.EnableHotReload
            && !string.IsNullOrEmpty(_options.Value.OverrideDirectory))
        {
            _overrideWatcher = SetupFileWatcher(_options.Value.OverrideDirectory);
        }

        // Poll Policy Studio liveness whenever the guard is active, so closing
        // the tool withdraws its overrides even when no files changed.
        if (_options.Value.EnableOverrides
            && _options.Value.OverridesRequirePolicyStudio
            && !string.IsNullOrEmpty(_options.Value.OverrideDirectory))
        {
            var interval = _options.Value.PolicyStudioCheckInterval;
            // The same TimeSpan is used as both the due time and the period, so the default of 2
            // seconds gives checks at roughly 2s, 4s, 6s and so on.
            _studioSessionTimer = new Timer(OnStudioSessionTimer, null, interval, interval);
        }
    }

    /// <inheritdoc />
    public async ValueTask<T?> GetContentAsync(ContentKey key, CancellationToken ct = default)
    {
        var cacheKey = key.GetCacheKey();
        
        // Check cache first
        if (_content.TryGetValue(cacheKey, out var entry) && entry.Content != null)
        {
            return entry.Content;
        }
        
        // Deduplicate concurrent load requests for the same key
        return await _loadingTasks.GetOrAdd(cacheKey, async _ =>
        {
            try
            {
                return await LoadContentAsync(key, ct);
            }
            finally
            {
                // Removing the finished task lets the next cache miss start a new load instead of
                // reusing a completed null result.
                _loadingTasks.TryRemove(cacheKey, out var _);
            }
        });
    }

    /// <inheritdoc />
    public T? GetContent(ContentKey key)
    {
        var cacheKey = key.GetCacheKey();
        // Reads only the cache and never triggers a load; it returns null until GetContentAsync or
        // WarmAsync has succeeded for the key.
        return _content.TryGetValue(cacheKey, out var entry) ? entry.Content : null;
    }

    /// <inheritdoc />
    public bool TryGetContent(ContentKey key, out T? content)
    {
        content = GetContent(key);
        return content != null;
    }

    /// <inheritdoc />
    public bool IsLoaded(ContentKey key)
    {
        var cacheKey = key.GetCacheKey();
        return _content.TryGetValue(cacheKey, out var entry) && entry.Content != null;
    }

    /// <inheritdoc />
    public string? GetVersion(ContentKey key)
    {
        var cacheKey = key.GetCacheKey();
        // A failed reload keeps the previous provenance on the entry, so this can still return the
        // last good version after later errors.
        return _content.TryGetValue(cacheKey, out var entry) ? entry.Provenance?.Version : null;
    }

    /// <inheritdoc />
    public ContentProvenance? GetProvenance(ContentKey key)
    {
        var cacheKey = key.GetCacheKey();
        return _content.TryGetValue(cacheKey, out var entry) ? entry.Provenance : null;
    }

    /// <inheritdoc />
    public bool TryGetProvenance(ContentKey key, out ContentProvenance? provenance)
    {
        provenance = GetProvenance(key);
        return provenance != null;
    }

    /// <inheritdoc />
    public ContentStatus GetStatus(ContentKey key)
    {
        var cacheKey = key.GetCacheKey();
        
        if (_content.TryGetValue(cacheKey, out var entry))
        {
            return new ContentStatus(
                Key: key,
                IsLoaded: entry.Content != null,
                Version: entry.Provenance?.Version,
                Source: entry.Provenance?.Source,
                LoadedAtUtc: entry.LoadedAtUtc,
                LastError: entry.LastError,
                LastErrorAtUtc: entry.LastErrorAtUtc,
                FailureCount: entry.FailureCount);
        }
        
        // A key that was never requested gets an all-empty status with FailureCount 0.
        return new ContentStatus(
            Key: key,
            IsLoaded: false,
            Version: null,
            Source: null,
            LoadedAtUtc: null,
            LastError: null,
            LastErrorAtUtc: null,
            FailureCount: 0);
    }

    /// <inheritdoc />
    public async Task WarmAsync(ContentKey key, CancellationToken ct = default)
    {
        await GetContentAsync(key, ct);
    }

    /// <inheritdoc />
    public IReadOnlyCollection<ContentKey> GetLoadedKeys()
    {
        // Keys with only recorded failures are excluded. The provenance key is preferred, and the
        // stored cache key is parsed only when no provenance exists.
        return _content
            .Where(kvp => kvp.Value.Content != null)
            .Select(kvp => kvp.Value.Provenance?.Key ?? ContentKey.Parse(kvp.Key))
            .ToList();
    }

    /// <inheritdoc />
    public IReadOnlyCollection<ContentStatus> GetAllStatuses()
    {
        // Unlike GetLoadedKeys, this includes failure-only entries, so failed keys show up with
        // their error and count.
        return _content.Keys
            .Select(ContentKey.Parse)
            .Select(GetStatus)
            .ToList();
    }

    /// <inheritdoc />
    public ContentValidationResult Validate(T content)
    {
        return _validator.Validate(content);
    }

    /// <summary>
    /// Loads content from embedded sources.
    /// Override to customize embedded loading behavior.
    /// </summary>
    protected virtual async Task<(T? Content, string? ContentHash)> LoadEmbeddedAsync(ContentKey key, CancellationToken ct)
    {
        // Only the first supporting fetcher is used; if it reports a failure, no later fetcher is
        // tried.
        var fetcher = _fetchers.FirstOrDefault(f => f.SupportsKey(key));
        if (fetcher == null)
        {
            _logger.LogDebug("No packaged content for {Key}", key);
            return (null, null);
        }
        
        // Exceptions from FetchAsync happen outside this try and propagate to LoadContentAsync,
        // which records them as a load error.
        var result = await fetcher.FetchAsync(key, ct);
        try
        {
            if (result.Status != ContentFetchStatus.Success || result.ContentStream == null)
            {
                _logger.LogDebug("No packaged content for {Key}: {Reason}", key, result.FailureReason);
                return (null, null);
            }

            var (success, content) = await result.TryDeserializeAsync<T>(_jsonOptions, ct);
            if (!success || content == null)
            {
                _logger.LogWarning("Failed to deserialize packaged content for {Key}", key);
                return (null, null);
            }
            
            return (content, result.ContentHash);
        }
        finally
        {
            // The fetch result is disposed on every path after it is obtained, including failed
            // status and failed deserialization.
            result.Dispose();
        }
    }

    /// <summary>
    /// Resolves the key in priority order and writes the winner into the cache. Any exception is
    /// caught, logged and recorded through RecordError, so callers only ever see null on failure,
    /// never a throw.
    /// </summary>
    private async Task<T?> LoadContentAsync(ContentKey key, CancellationToken ct)
    {
        var cacheKey = key.GetCacheKey();
        
        try
        {
            // Besides returning a flag, this probes Policy Studio when the guard is on and records
            // any state transition.
            if (OverridesActive())
            {
                // 1. Check for override first (highest priority)
                var (overrideContent, overrideHash) = await LoadFromOverrideAsync(key, ct);
                if (overrideContent != null)
                {
                    var validationResult = _validator.Validate(overrideContent);
                    if (validationResult.IsValid)
                    {
                        var overrideProvenance = CreateProvenance(key, overrideContent, overrideHash, ContentSource.Override);
                        UpdateContent(cacheKey, overrideContent, overrideProvenance);
                        _logger.LogInformation("Loaded override content for {Key}", key);
                        return overrideContent;
                    }
                    else
                    {
                        // An invalid override does not block the key; resolution drops through to
                        // packaged content below.
                        _logger.LogWarning("Override content {Key} failed validation", key);
                        // Continue to try other sources
                    }
                }
            }
            
            // 2. Fall back to packaged content
            var (embeddedContent, embeddedHash) = await LoadValidEmbeddedAsync(key, ct);
            if (embeddedContent != null)
            {
                var storedProvenance = CreateProvenance(key, embeddedContent, embeddedHash, ContentSource.Embedded);
                UpdateContent(cacheKey, embeddedContent, storedProvenance);
                _logger.LogInformation("Using packaged content for {Key}, version {Version}", key, storedProvenance.Version);
                return embeddedContent;
            }
            
            // No content available
            _logger.LogError("Failed to load content {Key} from any source", key);
            // The error is added to the existing entry without clearing its Content, so a failed
            // reload leaves previously cached content in place.
            RecordError(cacheKey, "No valid content source available");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading content {Key}", key);
            RecordError(cacheKey, ex.Message);
            return null;
        }
    }

    private async Task<(T? Content, string? ContentHash)> LoadValidEmbeddedAsync(ContentKey key, CancellationToken ct)
    {
        var (content, contentHash) = await LoadEmbeddedAsync(key, ct);
        if (content is null)
        {
            return (null, null);
        }

        var validationResult = _validator.Validate(content);
        if (!validationResult.IsValid)
        {
            _logger.LogWarning(
                "Packaged content {Key} failed validation: {Reason}",
                key,
                validationResult.FailureReason);
            return (null, null);
        }

        return (content, contentHash);
    }
    
    private async Task<(T? Content, string? ContentHash)> LoadFromOverrideAsync(ContentKey key, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_options.Value.OverrideDirectory))
        {
            _logger.LogDebug("Override directory not configured, skipping override check for {Key}", key);
            return (null, null);
        }
        
        // The override file lives at the key's storage path relative to the override directory;
        // the watcher handler matches changed files against this same layout.
        var overridePath = Path.Combine(
            _options.Value.OverrideDirectory,
            key.GetStoragePath());
        
        _logger.LogDebug("Checking for override file at: {Path} for key {Key}", overridePath, key);
        
        if (!File.Exists(overridePath))
        {
            _logger.LogDebug("Override file not found at: {Path}", overridePath);
            return (null, null);
        }
        
        try
        {
            _logger.LogInformation("Loading override content from: {Path} for key {Key}", overridePath, key);
            // Cancellation during the read throws inside this try, so the catch below turns it
            // into a missing override rather than propagating it.
            var json = await File.ReadAllTextAsync(overridePath, ct);
            var content = JsonSerializer.Deserialize<T>(json, _jsonOptions);
            if (content == null)
            {
                _logger.LogWarning("Failed to deserialize override content from {Path}", overridePath);
                return (null, null);
            }
            _logger.LogInformation(
                "Successfully loaded override content from {Path}, version: {Version}", 
                overridePath, 
                ExtractVersion(content));
            
            // Compute hash
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
            return (content, hash);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load override content from {Path}", overridePath);
            return (null, null);
        }
    }
    
    /// <summary>
    /// A successful store clears the failure history, so FailureCount counts only the failures
    /// since the last success.
    /// </summary>
    private void UpdateContent(string cacheKey, T content, ContentProvenance provenance)
    {
        _content.AddOrUpdate(
            cacheKey,
            _ => new ContentEntry(content, provenance),
            (_, existing) =>
            {
                existing.Content = content;
                existing.Provenance = provenance;
                existing.LoadedAtUtc = DateTimeOffset.UtcNow;
                existing.FailureCount = 0;
                existing.LastError = null;
                existing.LastErrorAtUtc = null;
                return existing;
            });
    }
    
    private void RecordError(string cacheKey, string error)
    {
        _content.AddOrUpdate(
            cacheKey,
            _ => new ContentEntry(null, null)
            {
                LastError = error,
                LastErrorAtUtc = DateTimeOffset.UtcNow,
                FailureCount = 1
            },
            (_, existing) =>
            {
                existing.LastError = error;
                existing.LastErrorAtUtc = DateTimeOffset.UtcNow;
                // For example, a success followed by two failed loads gives a FailureCount of 2,
                // while the entry keeps the content from the success.
                existing.FailureCount++;
                return existing;
            });
    }

    /// <summary>
    /// Gets the content type handled by this provider.
    /// </summary>
    protected abstract ContentType GetContentType();

    /// <summary>
    /// Extracts the version string from content.
    /// </summary>
    protected abstract string? ExtractVersion(T content);

    private ContentProvenance CreateProvenance(
        ContentKey key,
        T content,
        string? contentHash,
        ContentSource source)
    {
        return new ContentProvenance(
            Key: key,
            Version: ExtractVersion(content),
            ContentHash: contentHash,
            Source: source);
    }

    /// <summary>
    /// Raises the ContentChanged event.
    /// </summary>
    private void RaiseContentChanged(
        ContentKey key,
        T? oldContent,
        T? newContent,
        ContentProvenance? oldProvenance,
        ContentProvenance? newProvenance,
        ContentVersionChange change)
    {
        // The catch keeps a throwing subscriber from breaking the reload or timer path; a throwing
        // handler still stops later subscribers in the delegate list from running for that event.
        try
        {
            ContentChanged?.Invoke(this, new ContentChangedEventArgs<T>(
                key, oldContent, newContent, oldProvenance, newProvenance, change));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in ContentChanged event handler");
        }
    }

    private FileSystemWatcher? SetupFileWatcher(string directory)
    {
        try
        {
            // The directory is created first because FileSystemWatcher cannot watch a path that
            // does not exist.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            // Watches only .json files, including those in subdirectories. Deleted is not
            // subscribed, so removing an override file triggers no reload.
            var watcher = new FileSystemWatcher(directory)
            {
                Filter = "*.json",
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true
            };
            
            watcher.Changed += OnFileChanged;
            watcher.Created += OnFileChanged;
            watcher.Renamed += OnFileChanged;
            
            _logger.LogInformation("Hot reload enabled for {Directory}", directory);
            return watcher;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to setup file watcher for {Directory}", directory);
            return null;
        }
    }
    
    /// <summary>
    /// Runs on a watcher thread and returns without work once Dispose has cancelled the shutdown
    /// token.
    /// </summary>
    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        if (_shutdownCts.IsCancellationRequested) return;

        SafeVoid.Run(() => OnFileChangedCoreAsync(sender, e), _logger, "OnFileChanged");
    }

    private async Task OnFileChangedCoreAsync(object sender, FileSystemEventArgs e)
    {
        try
        {
            // Debounce - wait for file to stabilize
            await Task.Delay(100, _shutdownCts.Token);

            // Rechecked after the delay so that a change arriving while overrides are inactive,
            // such as Studio being closed, is ignored.
            if (!OverridesActive())
            {
                return;
            }

            // For example, with the override directory C:\o, the file C:\o\sub\x.json gives the
            // relative path sub\x.json, which is compared against each key's storage path.
            var relativePath = Path.GetRelativePath(_options.Value.OverrideDirectory!, e.FullPath);

            // Find which loaded content this file affects
            foreach (var key in GetLoadedKeys())
            {
                var storagePath = key.GetStoragePath().Replace('/', Path.DirectorySeparatorChar);
                if (storagePath.Equals(relativePath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation("Hot reload triggered for {Key}", key);
                    await ReloadFromOverrideAsync(key, _shutdownCts.Token);
                    // A file maps to at most one loaded key, so the search stops at the first
                    // match.
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error handling file change for {Path}", e.FullPath);
        }
    }

    /// <summary>
    /// Unlike LoadContentAsync, a missing or invalid override here leaves the cached entry
    /// untouched, records no error and does not fall back to packaged content.
    /// </summary>
    private async Task ReloadFromOverrideAsync(ContentKey key, CancellationToken ct)
    {
        var cacheKey = key.GetCacheKey();

        var (overrideContent, overrideHash) = await LoadFromOverrideAsync(key, ct);
        if (overrideContent == null)
        {
            _logger.LogWarning("Override file for {Key} no longer exists or cannot be loaded", key);
            return;
        }

        var validationResult = _validator.Validate(overrideContent);
        if (!validationResult.IsValid)
        {
            _logger.LogWarning(
                "Override content {Key} failed validation during hot reload: {Reason}",
                key,
                validationResult.FailureReason);
            return;
        }

        // Capture old state
        var oldContent = GetContent(key);
        var oldProvenance = GetProvenance(key);

        // Update cache
        var newProvenance = CreateProvenance(key, overrideContent, overrideHash, ContentSource.Override);
        UpdateContent(cacheKey, overrideContent, newProvenance);

        // Raise change event
        var change = new ContentVersionChange(
            key, 
            oldProvenance?.Version, 
            newProvenance.Version,
            oldProvenance?.Source, 
            newProvenance.Source, 
            DateTimeOffset.UtcNow);
        
        RaiseContentChanged(key, oldContent, overrideContent, oldProvenance, newProvenance, change);
        
        _logger.LogInformation(
            "Hot reload completed for {Key}, version: {Version}", 
            key, 
            newProvenance.Version);
    }

    /// <summary>
    /// Returns true without any probe when the guard is off. Otherwise every call probes Policy
    /// Studio, including each load and each file event.
    /// </summary>
    private bool OverridesActive()
    {
        var options = _options.Value;
        if (!options.EnableOverrides || string.IsNullOrEmpty(options.OverrideDirectory))
        {
            return false;
        }

        if (!options.OverridesRequirePolicyStudio)
        {
            return true;
        }

        bool running = PolicyStudioSession.IsRunning(
            options.OverrideDirectory,
            out int pid);

        NoteStudioSession(running, pid);

        return running;
    }

    /// <summary>
    /// Records an observed Policy Studio session state and logs any
    /// transition. Returns whether the state changed.
    /// </summary>
    private bool NoteStudioSession(bool running, int pid)
    {
        // _studioSession starts at -1, so the first observation always counts as a change. For
        // example, -1 to 0 logs the information message, 1 to 0 logs the closed warning, and any
        // value to 1 logs the running warning.
        int observed = running ? 1 : 0;
        // The atomic exchange means that when callers race with the same observation, only one of
        // them sees a different previous value and logs the transition.
        int previous = Interlocked.Exchange(ref _studioSession, observed);
        if (previous == observed)
        {
            return false;
        }

        var directory = _options.Value.OverrideDirectory;
        if (running)
        {
            _logger.LogWarning(
                "Policy Studio is running (PID {Pid}): {Type} content loads from {Directory} and hot-reloads its saves until Studio closes",
                pid,
                typeof(T).Name,
                directory);
        }
        else if (previous == 1)
        {
            _logger.LogWarning(
                "Policy Studio closed: {Type} content no longer loads from {Directory}",
                typeof(T).Name,
                directory);
        }
        else
        {
            _logger.LogInformation(
                "{Directory} ignored for {Type} content: Policy Studio is not running",
                directory,
                typeof(T).Name);
        }

        return true;
    }

    private void OnStudioSessionTimer(object? state)
    {
        if (_shutdownCts.IsCancellationRequested)
        {
            return;
        }

        // Skip if a previous check is still in flight.
        if (Interlocked.Exchange(ref _studioCheckRunning, 1) != 0)
        {
            return;
        }

        SafeVoid.Run(async () =>
        {
            try
            {
                bool running = PolicyStudioSession.IsRunning(
                    _options.Value.OverrideDirectory,
                    out int pid);

                // Loaded keys are only re-resolved when the state actually flips; a steady state
                // does no reloading.
                if (!NoteStudioSession(running, pid))
                {
                    return;
                }

                // Re-resolve everything already loaded against the new state.
                foreach (var key in GetLoadedKeys())
                {
                    // Keys are re-resolved one at a time, in the order of the snapshot taken from
                    // GetLoadedKeys.
                    await ReResolveAsync(key, _shutdownCts.Token);
                }
            }
            finally
            {
                // Cleared in finally so that an exception in a re-resolve does not leave every
                // later tick skipped.
                Volatile.Write(ref _studioCheckRunning, 0);
            }
        }, _logger, "OnStudioSessionTimer");
    }

    /// <summary>
    /// Reloads loaded content whose resolution source depends on the
    /// Policy Studio state, raising <see cref="ContentChanged"/> only
    /// when the provenance actually differs.
    /// </summary>
    private async Task ReResolveAsync(ContentKey key, CancellationToken ct)
    {
        // Captured before the load, because LoadContentAsync mutates the cached entry in place.
        var oldContent = GetContent(key);
        var oldProvenance = GetProvenance(key);

        // Calls LoadContentAsync directly, bypassing the cache check and the _loadingTasks
        // deduplication, so the key is fully re-resolved under the current Studio state.
        var newContent = await LoadContentAsync(key, ct);

        var newProvenance = GetProvenance(key);
        // No event is raised when the load fails or when source and version both match; the
        // content hash is not compared. For example, Override v2 to Embedded v2 raises an event,
        // but Override v2 to Override v2 does not.
        if (newContent is null
            || newProvenance is null
            || (oldProvenance?.Source == newProvenance.Source
                && oldProvenance?.Version == newProvenance.Version))
        {
            return;
        }

        var change = new ContentVersionChange(
            key,
            oldProvenance?.Version,
            newProvenance.Version,
            oldProvenance?.Source,
            newProvenance.Source,
            DateTimeOffset.UtcNow);

        RaiseContentChanged(key, oldContent, newContent, oldProvenance, newProvenance, change);

        _logger.LogInformation(
            "{Key} now loads from {Source}, version {Version}",
            key,
            newProvenance.Source,
            newProvenance.Version);
    }

    /// <summary>
    /// The flag makes repeat calls no-ops. The token is cancelled first so that callbacks starting
    /// afterwards exit early, then the timer, watcher and token source are disposed. Callbacks
    /// already running are not awaited.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        _shutdownCts.Cancel();
        _studioSessionTimer?.Dispose();
        _overrideWatcher?.Dispose();
        _shutdownCts.Dispose();
    }
}
