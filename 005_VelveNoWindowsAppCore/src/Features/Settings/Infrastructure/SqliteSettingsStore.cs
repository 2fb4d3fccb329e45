/*
 * Persists per-user settings in a SQLite table through EF Core, as one row per category and key
 * whose value is a JSON string. SaveAllAsync flattens a VelveNoAppSettings object by reflection
 * into rows. It then updates changed rows, inserts new ones and deletes rows the object no longer
 * produces, all committed by one SaveChangesAsync. GetAllAsync does the reverse: it starts from a
 * default object, overwrites the properties whose stored category and key resolve, then seeds the
 * per-title Call of Duty sections. GetAsync, SetAsync and GetCategoryAsync read or write single
 * rows or one category. Each call creates and disposes its own context from the factory.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Reflection;

namespace VelveNo.WindowsApp.Core.Features.Settings.Infrastructure
{
    /// <summary>
    /// SQLite-based per-user settings store using LocalDbContext
    /// Stores per-category JSON blobs per Category + Key per user
    /// </summary>
    public sealed class SqliteSettingsStore : ISettingsStore
    {
        /// <summary>
        /// The factory lets every method open a short-lived context of its own, so no tracked
        /// entities are carried from one call to the next.
        /// </summary>
        private readonly IDbContextFactory<LocalDbContext> _contextFactory;
        private readonly ILogger<SqliteSettingsStore> _logger;

        public SqliteSettingsStore(
            IDbContextFactory<LocalDbContext> contextFactory,
            ILogger<SqliteSettingsStore> logger)
        {
            // Both dependencies are checked once here, so later code uses them without null
            // checks.
            _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Atomically replace all settings for a user from the given object.
        /// </summary>
        public async Task SaveAllAsync(string userId, VelveNoAppSettings settings, CancellationToken ct = default)
        {
            // Only settings is checked; userId is passed straight into the query filter.
            if (settings is null)
                throw new ArgumentNullException(nameof(settings));

            try
            {
                // Every change tracked on this context is written by the single SaveChangesAsync
                // call below, so inserts, updates and deletes are committed together or not at
                // all.
                using var context = await _contextFactory.CreateDbContextAsync(ct);

                // Load existing rows
                var existing = await context.Settings.Where(s => s.UserGuid == userId).ToListAsync(ct);

                // Build desired rows from the object (category + key camelCase)
                var desired = ExpandSettings(settings);

                // Keys are matched ignoring case, so a stored row "Recording"/"GameAudioSource"
                // pairs with the desired "recording"/"gameAudioSource". Two stored rows that
                // differ only in case would make ToDictionary throw, which the catch below logs
                // and rethrows.
                var existingMap = existing.ToDictionary(
                    s => (s.Category, s.Key),
                    s => s,
                    TupleIgnoreCaseComparer.Instance);

                // Upserts
                var desiredKeys = new HashSet<(string, string)>(
                    desired.Select(d => (d.category, d.key)),
                    TupleIgnoreCaseComparer.Instance);
                foreach (var (cat, key, json) in desired)
                {
                    var k = (cat, key);
                    // On a match the existing row is updated in place and keeps its stored casing,
                    // so a save never adds a second row for the same key.
                    if (existingMap.TryGetValue(k, out var row))
                    {
                        // The JSON text is compared ordinally. An unchanged value such as "true"
                        // against "true" leaves the row and its UpdatedAt untouched, so only real
                        // changes are marked modified.
                        if (!string.Equals(row.ValueJson, json))
                        {
                            row.ValueJson = json;
                            row.UpdatedAt = DateTime.UtcNow;
                            _logger.LogDebug("Updated setting: {UserId}/{Category}/{Key}", userId, cat, key);
                        }
                    }
                    else
                    {
                        // The row is only tracked here and is written at SaveChangesAsync.
                        context.Settings.Add(new LocalSettings
                        {
                            UserGuid = userId,
                            Category = cat,
                            Key = key,
                            ValueJson = json,
                            UpdatedAt = DateTime.UtcNow
                        });
                        _logger.LogDebug("Inserted setting: {UserId}/{Category}/{Key}", userId, cat, key);
                    }
                }

                // Delete orphans (exists in DB but not in object)
                var orphans = existing
                    .Where(s => !desiredKeys.Contains((s.Category, s.Key)))
                    .ToList();
                // Rows with no matching desired key are removed, for example rows for a property
                // that no longer exists or for a category whose object was null. After the save,
                // the user's rows mirror the object.
                if (orphans.Count > 0)
                {
                    context.Settings.RemoveRange(orphans);
                    foreach (var orphan in orphans)
                    {
                        _logger.LogDebug("Removed orphan setting: {UserId}/{Category}/{Key}", userId, orphan.Category, orphan.Key);
                    }
                }

                await context.SaveChangesAsync(ct);
                // The upsert figure is desired.Count, so it also counts rows that were left
                // unchanged.
                _logger.LogInformation("Saved all settings for user {UserId} ({Upserts} upserts, {Deletes} deletes)",
                    userId, desired.Count, orphans.Count);
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging. When SaveChangesAsync is not reached or
                // fails, nothing from this call is committed.
                _logger.LogError(ex, "Error saving all settings for {UserId}", userId);
                throw;
            }
        }

        /// <summary>
        /// The category names here must match property names of VelveNoAppSettings ignoring case,
        /// because GetAllAsync finds the category property from the stored category string.
        /// </summary>
        private static List<(string category, string key, string json)> ExpandSettings(VelveNoAppSettings s)
        {
            // Source of truth for categories + keys: reflect on VelveNoAppSettings + nested classes
            var rows = new List<(string, string, string)>(64);

            // These lowercase strings become the stored Category values. GetAllAsync maps them
            // back to properties ignoring case, so "recording" resolves to Recording.
            ExpandCategory("recording", s.Recording, rows);
            ExpandCategory("storage", s.Storage, rows);
            ExpandCategory("games", s.Games, rows);
            ExpandCategory("appearance", s.Appearance, rows);
            ExpandCategory("notifications", s.Notifications, rows);
            ExpandCategory("network", s.Network, rows);
            ExpandCategory("account", s.Account, rows);

            return rows;
        }

        /// <summary>
        /// A null category object adds no rows, so during SaveAllAsync that category's stored rows
        /// are treated as orphans and deleted.
        /// </summary>
        private static void ExpandCategory(string category, object? categoryObj, List<(string, string, string)> sink)
        {
            if (categoryObj is null) return;

            // Each public instance property with a getter becomes one row, whatever its setter's
            // visibility.
            var props = categoryObj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead);

            foreach (var p in props)
            {
                var key = SettingsKey(p);
                // The whole property value is serialized with the shared options, so a nested
                // object or collection is stored as a single JSON blob under one key.
                var valueJson = JsonSerializer.Serialize(p.GetValue(categoryObj), VelveNo.WindowsApp.Core.Features.Settings.Application.JsonDefaults.Options);
                sink.Add((category, key, valueJson));
            }
        }

        /// <summary>
        /// Produces the stored key: a non-blank JsonPropertyName wins, otherwise the camelCased
        /// property name. For example, GameAudioSource gives "gameAudioSource", and a property
        /// named "cod-bo6" by attribute keeps "cod-bo6".
        /// </summary>
        private static string SettingsKey(PropertyInfo property)
        {
            var explicitName = property.GetCustomAttribute<JsonPropertyNameAttribute>();
            if (!string.IsNullOrWhiteSpace(explicitName?.Name))
            {
                return explicitName.Name!;
            }

            // Default to camelCase.
            return ToCamel(property.Name);
        }

        /// <summary>
        /// Reverses SettingsKey. A JsonPropertyName match is tried first, and then the property
        /// name ignoring case, so both "gameAudioSource" and "GameAudioSource" find the same
        /// property. If a type had two properties differing only in case, GetProperty would throw
        /// AmbiguousMatchException, which lands in the category-level catch in GetAllAsync.
        /// </summary>
        private static PropertyInfo? ResolveSettingProperty(Type categoryType, string key)
        {
            foreach (var p in categoryType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var jpn = p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name;
                if (!string.IsNullOrEmpty(jpn) && string.Equals(jpn, key, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return categoryType.GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }

        /// <summary>
        /// Only the first character is lowered. "Recording" becomes "recording", "URLPath" becomes
        /// "uRLPath", and empty or already-lowercase names come back unchanged.
        /// </summary>
        private static string ToCamel(string name)
        {
            if (string.IsNullOrEmpty(name) || char.IsLower(name[0])) return name;
            var first = char.ToLowerInvariant(name[0]);
            return first + name.Substring(1);
        }

        /// <summary>
        /// Runs after hydration. Any per-title section with no stored row takes a Clone() of the
        /// generic CallOfDuty section, which by then already holds any stored CallOfDuty values.
        /// </summary>
        private static void SeedPerTitleCallOfDutySettings(
            VelveNoAppSettings settings,
            Dictionary<string, Dictionary<string, string>> settingsByCategory)
        {
            // A stored key in either the hyphenated form or the camelCase form, compared ignoring
            // case, counts as present and blocks seeding for that title.
            bool HasKey(Dictionary<string, string> keys, string canonical, string legacy)
                => keys.Keys.Any(k =>
                    string.Equals(k, canonical, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(k, legacy, StringComparison.OrdinalIgnoreCase));

            // With no "games" rows at all, the dictionary is empty and all three titles are
            // seeded.
            settingsByCategory.TryGetValue("games", out var gameKeys);
            gameKeys ??= new Dictionary<string, string>();

            if (!HasKey(gameKeys, "cod-bo6", "codBo6"))
                settings.Games.CodBo6 = settings.Games.CallOfDuty.Clone();
            if (!HasKey(gameKeys, "cod-bo7", "codBo7"))
                settings.Games.CodBo7 = settings.Games.CallOfDuty.Clone();
            if (!HasKey(gameKeys, "cod-mw4", "codMw4"))
                settings.Games.CodMw4 = settings.Games.CallOfDuty.Clone();
        }

        /// <summary>
        /// Returns the parsed root element of the stored JSON. A malformed stored value makes
        /// JsonDocument.Parse throw JsonException, which is logged and rethrown here, whereas
        /// GetCategoryAsync skips such rows.
        /// </summary>
        public async Task<JsonElement?> GetAsync(string userId, string category, string key, CancellationToken ct = default)
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync(ct);
                var setting = await context.Settings
                    .Where(s => s.UserGuid == userId && s.Category == category && s.Key == key)
                    .FirstOrDefaultAsync(ct);

                if (setting == null)
                {
                    _logger.LogDebug("Setting not found: {UserId}/{Category}/{Key}", userId, category, key);
                    return null;
                }

                var doc = JsonDocument.Parse(setting.ValueJson);
                return doc.RootElement;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting setting {UserId}/{Category}/{Key}", userId, category, key);
                throw;
            }
        }

        /// <summary>
        /// The valueJson string is stored as given, with no parsing. If it is malformed or does not
        /// fit the property type, GetAllAsync later logs a warning for that key and keeps the
        /// default value.
        /// </summary>
        public async Task SetAsync(string userId, string category, string key, string valueJson, CancellationToken ct = default)
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync(ct);
                // This lookup uses the database's own string comparison in the query, not the
                // in-memory ignore-case comparer that SaveAllAsync uses.
                var existing = await context.Settings
                    .Where(s => s.UserGuid == userId && s.Category == category && s.Key == key)
                    .FirstOrDefaultAsync(ct);

                if (existing != null)
                {
                    existing.ValueJson = valueJson;
                    existing.UpdatedAt = DateTime.UtcNow;
                    _logger.LogDebug("Updating setting: {UserId}/{Category}/{Key}", userId, category, key);
                }
                else
                {
                    var newSetting = new LocalSettings
                    {
                        UserGuid = userId,
                        Category = category,
                        Key = key,
                        ValueJson = valueJson,
                        UpdatedAt = DateTime.UtcNow
                    };
                    context.Settings.Add(newSetting);
                    _logger.LogDebug("Creating new setting: {UserId}/{Category}/{Key}", userId, category, key);
                }

                await context.SaveChangesAsync(ct);
                _logger.LogInformation("Setting saved: {UserId}/{Category}/{Key}", userId, category, key);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving setting {UserId}/{Category}/{Key}", userId, category, key);
                throw;
            }
        }

        public async Task<VelveNoAppSettings> GetAllAsync(string userId, CancellationToken ct = default)
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync(ct);
                var allSettings = await context.Settings
                    .Where(s => s.UserGuid == userId)
                    .ToListAsync(ct);

                // Constructor defaults cover every setting that has no stored row, so a user with
                // no rows gets plain defaults plus the seeded Call of Duty sections.
                var settings = new VelveNoAppSettings(); // defaults come from constructors

                // Group by category and hydrate
                var settingsByCategory = allSettings
                    .GroupBy(s => s.Category)
                    .ToDictionary(g => g.Key, g => g.ToDictionary(s => s.Key, s => s.ValueJson));

                foreach (var (category, categorySettings) in settingsByCategory)
                {
                    try
                    {
                        var categoryProp = typeof(VelveNoAppSettings).GetProperty(
                            category,
                            BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public);

                        if (categoryProp == null)
                        {
                            _logger.LogWarning("Unknown settings category: {Category}", category);
                            continue;
                        }

                        // Stored values are set on the object this property returns, so the
                        // changes show up in the settings object that is returned.
                        var categoryObj = categoryProp.GetValue(settings);
                        if (categoryObj == null)
                        {
                            _logger.LogWarning("Category object is null for: {Category}", category);
                            continue;
                        }

                        var categoryType = categoryObj.GetType();

                        foreach (var (key, valueJson) in categorySettings)
                        {
                            try
                            {
                                var prop = ResolveSettingProperty(categoryType, key);
                                if (prop == null)
                                {
                                    _logger.LogWarning("Unknown setting key: {Category}/{Key}", category, key);
                                    continue;
                                }

                                // The value is deserialized into the property's declared type. A
                                // type mismatch or malformed JSON raises JsonException, which is
                                // logged below and leaves that property's default in place. Other
                                // exceptions, such as a failing SetValue, go to the category catch
                                // and skip the category's remaining keys.
                                var deserializedValue = JsonSerializer.Deserialize(valueJson, prop.PropertyType, JsonDefaults.Options);
                                prop.SetValue(categoryObj, deserializedValue);
                                // These checks compare ordinally and case-sensitively, so they log
                                // only rows stored with exactly these names.
                                if (category == "recording" && key == "gameAudioSource")
                                {
                                    _logger.LogInformation("Loading gameAudioSource from DB: {Value}", valueJson);
                                }
                                if (category == "recording" && key == "gameSpecificAudioDevices")
                                {
                                    _logger.LogInformation("Loading gameSpecificAudioDevices from DB: {Value}", valueJson);
                                }
                                _logger.LogTrace("Applied setting {Category}/{Key} = {Value}", category, key, valueJson);
                            }
                            catch (JsonException ex)
                            {
                                _logger.LogWarning(ex, "Invalid JSON in setting {UserId}/{Category}/{Key}", userId, category, key);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure inside one category is logged and not rethrown, so the
                        // remaining categories are still applied.
                        _logger.LogError(ex, "Error processing category {Category} for user {UserId}", category, userId);
                    }
                }

                _logger.LogDebug("Retrieved {Count} settings for user {UserId}, merged with defaults", allSettings.Count, userId);

                // Seeding must come after the loop because it copies the already-hydrated
                // CallOfDuty values and checks which keys were stored.
                SeedPerTitleCallOfDutySettings(settings, settingsByCategory);

                return settings;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting all settings for user {UserId}", userId);
                throw;
            }
        }

        /// <summary>
        /// Returns the raw JSON elements keyed by their stored key, without mapping them to
        /// properties. Rows whose JSON fails to parse are logged and left out, so the logged count,
        /// taken from the rows read, can exceed the number returned.
        /// </summary>
        public async Task<Dictionary<string, JsonElement>> GetCategoryAsync(string userId, string category, CancellationToken ct = default)
        {
            try
            {
                using var context = await _contextFactory.CreateDbContextAsync(ct);
                var settings = await context.Settings
                    .Where(s => s.UserGuid == userId && s.Category == category)
                    .ToListAsync(ct);

                var result = new Dictionary<string, JsonElement>();
                
                foreach (var setting in settings)
                {
                    try
                    {
                        var doc = JsonDocument.Parse(setting.ValueJson);
                        result[setting.Key] = doc.RootElement;
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogWarning(ex, "Invalid JSON in setting {UserId}/{Category}/{Key}", userId, category, setting.Key);
                    }
                }

                _logger.LogDebug("Retrieved {Count} settings for category {Category} for user {UserId}", settings.Count, category, userId);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting category {Category} for user {UserId}", category, userId);
                throw;
            }
        }
        /// <summary>
        /// Matches category and key pairs ignoring case, for the existing-row lookup and the orphan
        /// check in SaveAllAsync.
        /// </summary>
        private sealed class TupleIgnoreCaseComparer : IEqualityComparer<(string Category, string Key)>
        {
            public static readonly TupleIgnoreCaseComparer Instance = new();
            public bool Equals((string Category, string Key) x, (string Category, string Key) y)
                => StringComparer.OrdinalIgnoreCase.Equals(x.Category, y.Category)
                   && StringComparer.OrdinalIgnoreCase.Equals(x.Key, y.Key);
            /// <summary>
            /// Both parts are hashed with the same OrdinalIgnoreCase comparer that Equals uses, so
            /// pairs that differ only in case share a hash.
            /// </summary>
            public int GetHashCode((string Category, string Key) obj)
            {
                // Multiplying by 397 may overflow. The unchecked block makes it wrap instead of
                // throwing, even in a checked build, and the XOR combines the two halves so that
                // swapped category and key values rarely collide.
                unchecked
                {
                    var h1 = StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Category);
                    var h2 = StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Key);
                    return (h1 * 397) ^ h2;
                }
            }
        }
    }
}
