/*
 * Supplies localized display packs per game by merging packs embedded in the assembly with
 * override files from <content root>/v1/lang. GetPacks reads the embedded set once, through a lazy
 * load. When overrides are active, it reads override files fresh on each call and lets them
 * replace same-language embedded packs. Parse applies one name and body check to both sources. A
 * file watcher and a periodic Studio check feed PacksChanged: with a game id when one override
 * file changes, and null when the Studio state flips, so listeners know to call GetPacks again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Content.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;

/// <summary>
/// THE provider of localized display text.
///
/// Two sources:
///
///  1. embedded — `<title>.<language>.json` files in
///     Content/Embedded/lang/ ship INSIDE the executable.
///
///  2. overrides — the same files in `<content root>/v1/lang/`. An override
///     replaces the embedded pack of the same language; a locale with no
///     embedded pack still works.
///
/// Overrides are gated on Policy Studio: a running Studio process for the
/// override root is the signal that overrides are in use. One
/// FileSystemWatcher and one Studio probe serve every game.
/// </summary>
public sealed class LanguagePackProvider : ILanguagePackProvider, IDisposable
{
    /// <summary>The assembly resource prefix the language packs are embedded under.</summary>
    public const string EmbeddedResourcePrefix = "VelveNo.WindowsApp.Core.Content.Embedded.lang.";

    /// <summary>
    /// Relative to OverrideDirectory; LoadOverrides and the change handler both combine it with
    /// that root, so they agree on the folder.
    /// </summary>
    public static readonly string OverrideFolder = Path.Combine("v1", "lang");

    private readonly ILogger<LanguagePackProvider> _logger;
    private readonly IOptions<ContentProviderOptions> _options;
    private readonly Assembly _assembly;
    /// <summary>
    /// Last logged pack summary per game id, so GetPacks logs only when a game's set of packs
    /// differs from what was logged before.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _loggedSignatures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Embedded packs are read on the first GetPacks call that has a game id and reused afterwards.
    /// </summary>
    private readonly Lazy<IReadOnlyList<LoadedLanguagePack>> _embedded;
    /// <summary>
    /// Cancelled by Dispose; the watcher and timer callbacks check it, and the change handler's
    /// delay waits on it.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    private readonly FileSystemWatcher? _watcher;
    private readonly Timer? _studioTimer;
    /// <summary>
    /// -1 means no Studio check has run yet; after that it holds 0 or 1 for the last result.
    /// </summary>
    private int _studioRunning = -1;
    /// <summary>
    /// Set to 1 while a timer callback is checking, so a slow check is not overlapped by the next
    /// tick.
    /// </summary>
    private int _studioCheckRunning;
    private bool _disposed;

    public event EventHandler<LanguagePacksChangedEventArgs>? PacksChanged;

    public LanguagePackProvider(ILogger<LanguagePackProvider>? logger, IOptions<ContentProviderOptions> options, Assembly? assembly = null)
    {
        _logger = logger ?? NullLogger<LanguagePackProvider>.Instance;
        _options = options;
        _assembly = assembly ?? typeof(LanguagePackProvider).Assembly;
        _embedded = new Lazy<IReadOnlyList<LoadedLanguagePack>>(LoadEmbedded);

        var o = options.Value;
        // The watcher and the timer are only created when overrides are enabled and a root is set;
        // otherwise PacksChanged is never raised.
        if (o.EnableOverrides && !string.IsNullOrEmpty(o.OverrideDirectory))
        {
            if (o.EnableHotReload) _watcher = Watch(o.OverrideDirectory);
            if (o.OverridesRequirePolicyStudio)
                _studioTimer = new Timer(OnStudioTimer, null, o.PolicyStudioCheckInterval, o.PolicyStudioCheckInterval);
        }
    }

    /// <summary>A provider over exactly the packaged packs — no overrides, no hot reload. For tests and tools.</summary>
    public static LanguagePackProvider EmbeddedOnly(ILogger<LanguagePackProvider>? logger = null)
        => new(logger, Options.Create(new ContentProviderOptions { EnableOverrides = false, EnableHotReload = false }));

    /// <summary>
    /// Every locale for `gameId`, embedded first, an active override layered on
    /// top (same language → it simply replaces). Ordered by language tag.
    /// </summary>
    public IReadOnlyList<LoadedLanguagePack> GetPacks(string? gameId)
    {
        // Null, empty or blank ids return an empty list before the embedded packs are loaded.
        if (string.IsNullOrWhiteSpace(gameId)) return Array.Empty<LoadedLanguagePack>();

        // Keyed by language, so a later pack with the same language replaces an earlier one; for
        // example, an override for "en" replaces the embedded "en".
        var byLanguage = new Dictionary<string, LoadedLanguagePack>(StringComparer.OrdinalIgnoreCase);

        foreach (LoadedLanguagePack embedded in _embedded.Value.Where(p => string.Equals(p.Pack.Title, gameId, StringComparison.OrdinalIgnoreCase)))
            byLanguage[embedded.Pack.Language] = embedded;

        // Checked on every call, so overrides appear or vanish as soon as the gate changes, even
        // without an event.
        if (OverridesActive())
            foreach (LoadedLanguagePack over in LoadOverrides(gameId)) byLanguage[over.Pack.Language] = over;

        // Ordinal order on the lowercased tags, for example "de", "en", "fr".
        var packs = byLanguage.Values
            .OrderBy(p => p.Pack.Language, StringComparer.Ordinal)
            .ToList();

        LogIfChanged(gameId, packs);
        return packs;
    }

    private void LogIfChanged(string gameId, IReadOnlyList<LoadedLanguagePack> packs)
    {
        // One entry per pack, with its language, version, source and the first eight hex
        // characters of its hash, so edited content shows up as a different signature.
        string signature = string.Join(", ", packs.Select(p => $"{p.Pack.Language} {p.Pack.PackVersion} ({p.Source}, {p.ContentHash[..8]})"));
        if (_loggedSignatures.TryGetValue(gameId, out string? previous) && previous == signature) return;

        _loggedSignatures[gameId] = signature;
        // An empty list is also logged once, as "none".
        _logger.LogInformation("Language packs for {GameId}: {Packs}", gameId, packs.Count == 0 ? "none" : signature);
    }

    private IReadOnlyList<LoadedLanguagePack> LoadEmbedded()
    {
        var loaded = new List<LoadedLanguagePack>();

        // Takes only resources under the lang prefix that end in .json, in ordinal name order, so
        // the load order is stable.
        foreach (string resource in _assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(EmbeddedResourcePrefix, StringComparison.Ordinal)
                              && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(n => n, StringComparer.Ordinal))
        {
            // A failure in one resource is logged and skipped, and the rest still load.
            try
            {
                using Stream? stream = _assembly.GetManifestResourceStream(resource);
                if (stream is null) continue;

                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                // Passes the name after the prefix, the bare "<title>.<language>.json" that Parse
                // checks; the full resource name is kept as the origin for logs.
                LoadedLanguagePack? pack = Parse(ms.ToArray(), resource[EmbeddedResourcePrefix.Length..], ContentSource.Embedded, resource);
                if (pack is not null) loaded.Add(pack);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Packaged language pack {Resource} could not be read", resource);
            }
        }

        return loaded;
    }

    /// <summary>Override packs for `gameId`, in file-name order.</summary>
    private IEnumerable<LoadedLanguagePack> LoadOverrides(string gameId)
    {
        string folder = Path.Combine(_options.Value.OverrideDirectory!, OverrideFolder);
        // A missing folder yields no overrides, which leaves the embedded packs in place.
        if (!Directory.Exists(folder)) yield break;

        // The wildcard can match more than this game: for "openfront.io" it also takes
        // "openfront.io.extra.en.json", whose title parses as "openfront.io.extra". The title
        // check below drops such files.
        foreach (string path in Directory.EnumerateFiles(folder, $"{gameId}.*.json")
                     .OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
        {
            byte[] json;
            // IO and access errors skip only that file; any other exception propagates to
            // GetPacks.
            try { json = File.ReadAllBytes(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Override language pack {Path} could not be read", path);
                continue;
            }

            LoadedLanguagePack? pack = Parse(json, Path.GetFileName(path), ContentSource.Override, path);
            if (pack is not null && string.Equals(pack.Pack.Title, gameId, StringComparison.OrdinalIgnoreCase)) yield return pack;
        }
    }

    /// <summary>
    /// Parses and validates a pack file. The file name is authoritative,
    /// and whatever title/language a pack's own body carries must agree.
    /// </summary>
    internal LoadedLanguagePack? Parse(byte[] json, string fileName, ContentSource source, string origin)
    {
        if (!TryParseFileName(fileName, out string title, out string language))
        {
            _logger.LogError("Language pack {Origin} is not named <title>.<language>.json; skipped", origin);
            return null;
        }

        LanguagePack? pack;
        // Invalid JSON is logged and skipped. A JSON null body deserializes to null and fails the
        // check below.
        try { pack = JsonSerializer.Deserialize<LanguagePack>(json, ContentJson.CreateOptions()); }
        catch (JsonException ex)
        {
            _logger.LogError(ex, "Language pack {Origin} is not valid JSON for a pack; skipped", origin);
            return null;
        }

        // The body and the file name must agree, ignoring case; a body saying "fr" in a file named
        // x.en.json is rejected.
        if (pack is null || !string.Equals(pack.Title, title, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(pack.Language, language, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Language pack {Origin} names title '{Title}' and language '{Language}', not its file name's; skipped", origin, pack?.Title, pack?.Language);
            return null;
        }

        // Overwrites the body's title and language with the lowercased file-name values, so
        // callers and the language dictionary see one casing.
        pack.Title = title;
        pack.Language = language;
        // Lowercase hex SHA-256 of the raw bytes, 64 characters long, which is what the log
        // signature's eight-character prefix is cut from.
        string hash = Convert.ToHexString(SHA256.HashData(json)).ToLowerInvariant();
        return new LoadedLanguagePack(pack, source, origin, hash);
    }

    /// <summary>
    /// `<title>.<language>.json` → ("openfront.io", "en"). The language is the
    /// LAST dotted segment, so the title may itself contain dots. Both parts
    /// are lowercased.
    /// </summary>
    public static bool TryParseFileName(string fileName, out string title, out string language)
    {
        // Both outputs stay empty strings whenever the method returns false.
        language = title = string.Empty;

        if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;

        string stem = fileName[..^".json".Length];
        int cut = stem.LastIndexOf('.');
        // Traced: "openfront.io.en.json" gives stem "openfront.io.en" and cut 12, so title
        // "openfront.io" and language "en". A leading dot (".en", cut 0), a trailing dot ("x.") or
        // no dot at all ("en", cut -1) fails.
        if (cut <= 0 || cut == stem.Length - 1) return false;

        title = stem[..cut].ToLowerInvariant();
        language = stem[(cut + 1)..].ToLowerInvariant();
        return true;
    }

    // -------------------------------------------------------------------- Policy Studio gating

    private bool OverridesActive()
    {
        ContentProviderOptions o = _options.Value;
        if (!o.EnableOverrides || string.IsNullOrEmpty(o.OverrideDirectory)) return false;
        // Without the Studio requirement, overrides are on whenever they are enabled and a root is
        // set; with it, they also need a running Studio for that root.
        return !o.OverridesRequirePolicyStudio || PolicyStudioSession.IsRunning(o.OverrideDirectory, out _);
    }

    private FileSystemWatcher? Watch(string overrideDirectory)
    {
        try
        {
            // Creates the root first so watching can start even when it does not exist yet. On
            // failure hot reload stays off, but GetPacks still reads overrides.
            Directory.CreateDirectory(overrideDirectory);
            // Watches the whole root including subdirectories, because the lang folder lies two
            // levels down; the handler narrows events to that folder.
            var watcher = new FileSystemWatcher(overrideDirectory)
            {
                Filter = "*.json",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                IncludeSubdirectories = true,
                EnableRaisingEvents = true,
            };
            watcher.Changed += OnOverrideFileChanged;
            watcher.Created += OnOverrideFileChanged;
            watcher.Renamed += OnOverrideFileChanged;
            watcher.Deleted += OnOverrideFileChanged;
            return watcher;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Language pack hot reload is off: cannot watch {Directory}", overrideDirectory);
            return null;
        }
    }

    private void OnOverrideFileChanged(object sender, FileSystemEventArgs e)
    {
        if (_shutdown.IsCancellationRequested) return;

        string lang = Path.Combine(_options.Value.OverrideDirectory!, OverrideFolder);
        // Ignores events outside <root>/v1/lang, including deeper folders, and badly named files;
        // the title for the event comes from the file name.
        if (!string.Equals(Path.GetDirectoryName(e.FullPath), lang, StringComparison.OrdinalIgnoreCase)
            || !TryParseFileName(Path.GetFileName(e.FullPath), out string title, out _))
            return;

        SafeVoid.Run(async () =>
        {
            // LastWrite can fire while the replacement JSON is still in flight.
            await Task.Delay(100, _shutdown.Token);
            // Rechecked after the delay, so edits made while overrides are gated off raise
            // nothing.
            if (OverridesActive())
            {
                _logger.LogInformation("Override language pack {Path} changed: reloading {GameId}'s packs", e.FullPath, title);
                Raise(title);
            }
        }, _logger, nameof(OnOverrideFileChanged));
    }

    private void OnStudioTimer(object? state)
    {
        // Skips the tick when shut down or while a previous check is still running.
        if (_shutdown.IsCancellationRequested || Interlocked.Exchange(ref _studioCheckRunning, 1) != 0) return;
        try
        {
            int now = PolicyStudioSession.IsRunning(_options.Value.OverrideDirectory!, out _) ? 1 : 0;
            int before = Interlocked.Exchange(ref _studioRunning, now);
            // Raises for all games (null id) only on a real flip, for example 0 then 1 when Studio
            // starts. The first result, replacing -1, only records the state.
            if (before != -1 && before != now) Raise(null);
        }
        finally { Volatile.Write(ref _studioCheckRunning, 0); }
    }

    private void Raise(string? gameId)
    {
        // An exception from a handler is logged here instead of escaping into the timer or watcher
        // callback.
        try { PacksChanged?.Invoke(this, new LanguagePacksChangedEventArgs(gameId)); }
        catch (Exception ex) { _logger.LogError(ex, "Error in a language pack change handler"); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancels before disposing the timer and watcher, so callbacks already under way see
        // cancellation and return early. The _disposed flag makes repeat calls do nothing.
        _shutdown.Cancel();
        _studioTimer?.Dispose();
        _watcher?.Dispose();
        _shutdown.Dispose();
    }
}
