using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;
using Microsoft.Extensions.Logging;
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Stateless apart from the shared per-user gates, so two instances still serialize writes for the
/// same user. Gates are created on first use and never removed.
/// </summary>
public sealed class SettingsApplicationService
{
    // Per-user write gates: Get→Merge→Save is not atomic (CWE-362).
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> UserWriteGates = new(StringComparer.Ordinal);

    private readonly ISettingsStore _settingsStore;
    private readonly ISettingsValidator _settingsValidator;
    private readonly IEntitlementsProvider _entitlementsProvider;
    private readonly IEffectiveSettingsProvider _effectiveSettingsProvider;
    private readonly SettingsChangePublisher _settingsChangePublisher;
    private readonly IDefaultSettingsProvider _defaults;
    private readonly ILogger<SettingsApplicationService> _logger;

    /// <summary>RAII lease for per-user write sections. Dispose releases the
    /// gate at most once, even when called repeatedly.</summary>
    private sealed class UserWriteGateLease : IDisposable
    {
        /// <summary>
        /// Nullable only so the field can be declared; the constructor always sets it.
        /// </summary>
        private SemaphoreSlim? _gate;
        private int _released;

        public UserWriteGateLease(SemaphoreSlim gate) => _gate = gate;

        public void Dispose()
        {
            // Exchange makes the first Dispose the only one that releases, so a double dispose
            // cannot lift the semaphore count above one.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                _gate!.Release();
            }
        }
    }

    public SettingsApplicationService(
        ISettingsStore settingsStore,
        ISettingsValidator settingsValidator,
        IEntitlementsProvider entitlementsProvider,
        IEffectiveSettingsProvider effectiveSettingsProvider,
        SettingsChangePublisher settingsChangePublisher,
        IDefaultSettingsProvider defaults,
        ILogger<SettingsApplicationService> logger)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _settingsValidator = settingsValidator ?? throw new ArgumentNullException(nameof(settingsValidator));
        _entitlementsProvider = entitlementsProvider ?? throw new ArgumentNullException(nameof(entitlementsProvider));
        _effectiveSettingsProvider = effectiveSettingsProvider ?? throw new ArgumentNullException(nameof(effectiveSettingsProvider));
        _settingsChangePublisher = settingsChangePublisher ?? throw new ArgumentNullException(nameof(settingsChangePublisher));
        // Unlike the other dependencies this one is not null-checked; PatchAsync and
        // InitializeDefaultsAsync call it.
        _defaults = defaults;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// A null user ID shares the string.Empty gate. Cancellation while waiting throws before any
    /// lease exists, so nothing is released for a gate never taken.
    /// </summary>
    private static async Task<UserWriteGateLease> EnterUserWriteGateAsync(string userId, CancellationToken cancellationToken)
    {
        // Normalize null to string.Empty; the gate dictionary does not accept null keys.
        var gate = UserWriteGates.GetOrAdd(userId ?? string.Empty,
            static _ => new SemaphoreSlim(1, 1));
        // Capacity is 1 (see GetOrAdd), so only one write section per user runs at a time; the
        // caller must dispose the lease.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new UserWriteGateLease(gate);
    }

    /// <summary>
    /// Updates a setting with validation and entitlement checks.
    /// </summary>
    /// <param name="userId">User ID.</param>
    /// <param name="category">Setting category.</param>
    /// <param name="key">Setting key (can use dot notation for nested paths).</param>
    /// <param name="valueJson">JSON value.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Success status and reason.</returns>
    public async Task<SettingUpdateResult> UpdateAsync(
        string userId,
        string category,
        string key,
        string valueJson,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Updating setting {Category}/{Key} for user {UserId}", category, key, userId);

        try
        {
            // 1. Parse and validate JSON
            JsonElement valueElement;
            try
            {
                // Accepts any JSON kind, including a bare literal such as 42 or "x"; only
                // malformed text goes to the catch below.
                valueElement = JsonSerializer.Deserialize<JsonElement>(valueJson);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Invalid JSON value for setting {Category}/{Key}", category, key);
                return new SettingUpdateResult { Success = false, Reason = "Invalid JSON: " + ex.Message };
            }

            // 2. Load current entitlement caps and validate
            var caps = await _entitlementsProvider.GetCurrentCapsAsync(userId).ConfigureAwait(false);
            // Validation runs before the gate is taken, so the caps used belong to the moment of
            // the call, not to the moment of the write.
            var validation = _settingsValidator.Validate(category, key, valueElement, caps);
            if (!validation.IsValid)
            {
                _logger.LogWarning("Invalid setting value for {Category}/{Key}: {Reason}", 
                    category, key, validation.Reason);
                return new SettingUpdateResult { Success = false, Reason = validation.Reason ?? "Invalid setting value" };
            }

            // Serialize Get→Save: concurrent SetAsync calls otherwise load
            // duplicate settings and overwrite each other (CWE-362).
            using var writeGate = await EnterUserWriteGateAsync(userId, cancellationToken).ConfigureAwait(false);

            // 3. Get current setting value for comparison
            var oldSettings = await _settingsStore.GetAllAsync(userId, cancellationToken).ConfigureAwait(false);
            // Null when the category or any key segment is absent, and that null is what makes the
            // unknown-path check below run.
            var oldValueJson = ExtractValueJson(oldSettings, category, key);

            // 4. Idempotency check: compare old and new values
            if (IsJsonEqual(oldValueJson, valueJson))
            {
                // This branch writes nothing and publishes no event, yet still reports success
                // with the capped value.
                _logger.LogDebug("No changes detected for {Category}/{Key} (old={Old}, new={New}); skipping update", 
                    category, key, oldValueJson, valueJson);
                
                // Still compute and return effective value for consistency
                var effResult = _effectiveSettingsProvider.Compute(oldSettings, caps);
                var effectiveSettings = effResult.Item1;
                var effectiveJson = ExtractValueJson(effectiveSettings, category, key);

                return new SettingUpdateResult 
                { 
                    Success = true, 
                    Reason = "No change",
                    EffectiveValueJson = effectiveJson
                };
            }

            _logger.LogDebug("Value changed for {Category}/{Key}: {Old} -> {New}", 
                category, key, oldValueJson, valueJson);

            // 5. Reject unknown paths up-front. `key` comes off the wire as a
            // client-controlled path string (CWE-20).
            if (oldValueJson == null && !IsKnownSettingPath(category, key))
            {
                _logger.LogWarning("Unknown setting path {Category}/{Key}", category, key);
                return new SettingUpdateResult
                {
                    Success = false,
                    Reason = "Unknown setting: " + category + "/" + key
                };
            }

            // 6. Set the value
            await _settingsStore.SetAsync(userId, category, key, valueJson, cancellationToken).ConfigureAwait(false);

            // 7. Get updated settings and compute effective
            var newSettings = await _settingsStore.GetAllAsync(userId, cancellationToken).ConfigureAwait(false);
            // Settings are reloaded after SetAsync so the effective value reflects what the store
            // kept, not only the input string.
            var newEffResult = _effectiveSettingsProvider.Compute(newSettings, caps);
            var newEffectiveSettings = newEffResult.Item1;
            var newEffectiveJson = ExtractValueJson(newEffectiveSettings, category, key);

            // 8. Publish events
            await _settingsChangePublisher.HandleSettingUpdateAsync(
                category, key, oldValueJson, valueJson, oldSettings, newSettings, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Successfully updated setting {Category}/{Key} for user {UserId}", 
                category, key, userId);

            return new SettingUpdateResult
            {
                Success = true,
                Reason = "Setting updated successfully",
                EffectiveValueJson = newEffectiveJson
            };
        }
        catch (Exception ex)
        {
            // Every failure, including cancellation, comes back as a failed result, not an
            // exception.
            _logger.LogError(ex, "Failed to update setting {Category}/{Key} for user {UserId}", 
                category, key, userId);
            return new SettingUpdateResult 
            { 
                Success = false, 
                Reason = "Internal error: " + ex.Message 
            };
        }
    }

    /// <summary>
    /// Applies multiple patch operations with all-or-nothing semantics.
    /// </summary>
    /// <param name="userId">User ID.</param>
    /// <param name="operations">List of patch operations to apply.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Patch result with detailed information.</returns>
    public async Task<SettingsPatchResult> PatchAsync(
        string userId,
        IEnumerable<Host.Ipc.Contracts.SettingsPatchOp> operations,
        CancellationToken cancellationToken = default)
    {
        // Materialized once so the operations are enumerated a single time even if the source is
        // lazy.
        var opsArray = operations as Host.Ipc.Contracts.SettingsPatchOp[] ?? operations.ToArray();
        _logger.LogInformation("Applying {Count} patch operations for user {UserId}", opsArray.Count(), userId);

        try
        {
            // 1. Load current entitlement caps
            var caps = await _entitlementsProvider.GetCurrentCapsAsync(userId).ConfigureAwait(false);

            // 2. Serialize Get→Save per user to avoid concurrent write conflicts (CWE-362)
            using var writeGate = await EnterUserWriteGateAsync(userId, cancellationToken).ConfigureAwait(false);
            // 3. Get current settings as JsonNode for manipulation
            var currentSettings = await _settingsStore.GetAllAsync(userId, cancellationToken).ConfigureAwait(false);
            // Round-tripping through a string gives a mutable JsonNode copy, so failed ops never
            // touch the stored object.
            var settingsNode = JsonNode.Parse(JsonSerializer.Serialize(currentSettings, JsonDefaults.Options))!;

            // Precise per-path tracking: only paths actually touched by any
            // patch op, including removes
            var modifiedPaths = new Dictionary<string, JsonNode?>();

            var pathErrors = new Dictionary<string, string>();

            // 4. Apply operations on JSON document
            foreach (var op in opsArray)
            {
                try
                {
                    switch (op.PayloadCase)
                    {
                        case Host.Ipc.Contracts.SettingsPatchOp.PayloadOneofCase.Value:
                            // Set operation
                            var valueNode = ProtobufValueToJsonNode(op.Value);
                            // A null JSON value skips validation and TrySet yet is still tracked
                            // as modified, so it shows up in the effective map and in published
                            // events.
                            if (valueNode != null)
                            {
                                // Validate each op individually; failures are collected per path.
                                if (!TryParseSettingPath(op.Path, out var opCategory, out var opKey))
                                {
                                    // Later ops on the same path overwrite earlier errors, so each
                                    // path keeps only its last error.
                                    pathErrors[op.Path] = "Invalid setting path";
                                    continue;
                                }
                                var jsonElement = JsonSerializer.SerializeToElement(valueNode, JsonDefaults.Options);
                                var validation = _settingsValidator.Validate(opCategory, opKey, jsonElement, caps);
                                if (!validation.IsValid)
                                {
                                    pathErrors[op.Path] = validation.Reason ?? "Invalid setting value";
                                    continue;
                                }
                                if (!JsonPointerHelper.TrySet(settingsNode, op.Path, valueNode, out var setError))
                                {
                                    pathErrors[op.Path] = setError ?? "Failed to set value";
                                    continue;
                                }
                            }
                            // Reached only after a successful set or a null value; each failed
                            // branch above leaves through continue first.
                            modifiedPaths[op.Path] = valueNode;
                            break;

                        case Host.Ipc.Contracts.SettingsPatchOp.PayloadOneofCase.Remove:
                            // Unknown paths are non-fatal, but any other removal
                            // failure (e.g. array index out of range) must land
                            // in pathErrors (CWE-703)
                            if (!JsonPointerHelper.TryRemove(settingsNode, op.Path, out var removeError)
                                && removeError != null
                                && !removeError.Contains("not found"))
                            {
                                pathErrors[op.Path] = removeError;
                            }
                            modifiedPaths[op.Path] = null; // Track removal
                            break;

                        default:
                            // Skip invalid operations
                            pathErrors[op.Path] = "Invalid operation type";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    pathErrors[op.Path] = "Operation failed: " + ex.Message;
                }
            }

            // All-or-nothing: if ANY path failed, return failure with all per-path errors.
            if (pathErrors.Any())
            {
                // Returns before SaveAllAsync, so a single failing op leaves the store exactly as
                // it was.
                return SettingsPatchResult.Fail("One or more operations failed", pathErrors);
            }

            // 5. Compute effective settings from updated document
            var updatedSettings = JsonSerializer.Deserialize<Domain.Models.VelveNoAppSettings>(
                settingsNode.ToJsonString(JsonDefaults.Options), JsonDefaults.Options)
                ?? _defaults.GetDefaults();

            // 6. Save to store
            await _settingsStore.SaveAllAsync(userId, updatedSettings, cancellationToken).ConfigureAwait(false);

            // 7. Compute effective settings and get clamped info in a single pass
            var effResult = _effectiveSettingsProvider.Compute(updatedSettings, caps);
            var effectiveSettings = effResult.Item1;
            var clampedFields = effResult.Item2;

            // 8. Create result with effective values
            var effectiveJson = JsonSerializer.Serialize(effectiveSettings, JsonDefaults.Options);
            var effectiveNode = JsonNode.Parse(effectiveJson)!;

            var result = new SettingsPatchResult { Success = true };

            // Build effective map only for actually-modified paths.
            foreach (var (path, _) in modifiedPaths)
            {
                var pointer = JsonPointerHelper.Get(effectiveNode, path);
                var effectiveValue = pointer?.ToJsonString(JsonDefaults.Options) ?? "null";
                result.AddEffective(path, effectiveValue);

                // Check if this setting was clamped
                var fieldName = PathToFieldName(path);
                // Clamped fields are matched in dot form, e.g. "/recording/resolution" is looked
                // up as "recording.resolution".
                if (clampedFields.Contains(fieldName))
                {
                    result.AddClamped(path);
                }
            }

            // Publish events for all actually-modified paths
            await PublishBatchChangesAsync(
                modifiedPaths.Keys, currentSettings, updatedSettings, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Successfully applied {Count} patch operations for user {UserId}", 
                opsArray.Count(), userId);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply patch operations for user {UserId}", userId);
            return SettingsPatchResult.Fail("Internal error: " + ex.Message);
        }
    }

    /// <summary>
    /// Converts protobuf Value to JsonNode.
    /// </summary>
    private static JsonNode? ProtobufValueToJsonNode(Google.Protobuf.WellKnownTypes.Value value)
    {
        // Protobuf numbers are doubles, so integers arrive as doubles; NullValue and an unset kind
        // both give a null node.
        return value.KindCase switch
        {
            Google.Protobuf.WellKnownTypes.Value.KindOneofCase.StringValue => JsonValue.Create(value.StringValue),
            Google.Protobuf.WellKnownTypes.Value.KindOneofCase.NumberValue => JsonValue.Create(value.NumberValue),
            Google.Protobuf.WellKnownTypes.Value.KindOneofCase.BoolValue => JsonValue.Create(value.BoolValue),
            Google.Protobuf.WellKnownTypes.Value.KindOneofCase.NullValue => null,
            Google.Protobuf.WellKnownTypes.Value.KindOneofCase.ListValue =>
                new JsonArray(value.ListValue.Values.Select(ProtobufValueToJsonNode).ToArray()),
            Google.Protobuf.WellKnownTypes.Value.KindOneofCase.StructValue =>
                new JsonObject(value.StructValue.Fields.Select(kvp =>
                    new KeyValuePair<string, JsonNode?>(kvp.Key, ProtobufValueToJsonNode(kvp.Value)))),
            _ => null
        };
    }

    /// <summary>
    /// Try to parse a setting path into category and key components.
    /// </summary>
    /// <param name="path">Pointer-style path (e.g. "/recording/resolution").</param>
    /// <param name="category">Extracted category.</param>
    /// <param name="key">Extracted key.</param>
    /// <returns>True if successful.</returns>
    private static bool TryParseSettingPath(string path, out string category, out string key)
    {
        category = key = string.Empty;
        // Splits at the first slash only: "/recording/a/b" gives category "recording" and key
        // "a.b"; "/recording" fails.
        var segments = path.TrimStart('/').Split('/', 2);
        if (segments.Length < 2) return false;
        category = segments[0];
        key = segments[1].Replace('/', '.');
        return true;
    }

    /// <summary>
    /// Convert path to field name (e.g. "/recording/resolution" -> "recording.resolution").
    /// </summary>
    private static string PathToFieldName(string path)
    {
        return path.TrimStart('/').Replace('/', '.');
    }

    /// <summary>
    /// Publishes batch changes for affected settings.
    ///
    /// Iterates the per-op tracked paths, so only the touched settings
    /// raise HandleSettingUpdateAsync.
    /// </summary>
    private async Task PublishBatchChangesAsync(
        IEnumerable<string> modifiedPaths,
        Domain.Models.VelveNoAppSettings oldSettings,
        Domain.Models.VelveNoAppSettings newSettings,
        CancellationToken cancellationToken)
    {
        // Include every tracked path, including removes.
        foreach (var path in modifiedPaths)
        {
            // Same parsing as TryParseSettingPath; a path with a single segment raises no event.
            var segments = path.TrimStart('/').Split('/', 2);
            if (segments.Length < 2) continue;
            var category = segments[0];
            var key = segments[1].Replace('/', '.');

            // Missing values are sent as the JSON literal "null", never as a null reference.
            var oldValue = ExtractValueJson(oldSettings, category, key) ?? "null";
            var newValue = ExtractValueJson(newSettings, category, key) ?? "null";

            await _settingsChangePublisher.HandleSettingUpdateAsync(
                category, key, oldValue, newValue, oldSettings, newSettings, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Initializes default settings for a new user if not already present.
    /// </summary>
    /// <param name="userId">User ID.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The initialized settings.</returns>
    public async Task<Domain.Models.VelveNoAppSettings> InitializeDefaultsAsync(
        string userId,
        CancellationToken ct = default)
    {
        // Held across Get+Save — serializes user-settings writes, matching UpdateAsync and PatchAsync.
        using var writeGate = await EnterUserWriteGateAsync(userId, ct).ConfigureAwait(false);
        var existing = await _settingsStore.GetAllAsync(userId, ct).ConfigureAwait(false);
        // If settings already exist they are returned as they are, with no folder creation and no
        // save.
        if (existing != null)
        {
            return existing;
        }

        var defaults = _defaults.GetDefaults();

        // Proactively create the recordings folder.
        TryEnsureDirectory(defaults.Storage.RecordingsPath);

        await _settingsStore.SaveAllAsync(userId, defaults, ct).ConfigureAwait(false);
        _logger.LogInformation("Initialized default settings for user {User}", userId);
        return defaults;
    }

    private static void TryEnsureDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        try
        {
            // Expands %VAR% placeholders first; the call does nothing if the folder already
            // exists.
            Directory.CreateDirectory(Environment.ExpandEnvironmentVariables(path));
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Retrieves current user settings and computes the effective (entitlement-capped) view.
    /// </summary>
    public async Task<(Domain.Models.VelveNoAppSettings UserSettings, Domain.Models.VelveNoAppSettings Effective, string[] ClampedFields)> GetAllSettingsAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        // Reads only and takes no gate, so the result may fall between two concurrent writes.
        var userSettings = await _settingsStore.GetAllAsync(userId, cancellationToken).ConfigureAwait(false);
        var caps = await _entitlementsProvider.GetCurrentCapsAsync(userId).ConfigureAwait(false);
        var effResult = _effectiveSettingsProvider.Compute(userSettings, caps);
        var effective = effResult.Item1;
        var clamped = effResult.Item2;
        return (userSettings, effective, clamped);
    }

    /// <summary>
    /// Computes effective recording config directly from persisted user settings + caps.
    /// </summary>
    public async Task<(Domain.Models.EffectiveRecordingConfig Config, string[] ClampedFields)> GetEffectiveRecordingAsync(
        string userId,
        CancellationToken cancellationToken = default)
    {
        var userSettings = await _settingsStore.GetAllAsync(userId, cancellationToken).ConfigureAwait(false);
        var caps = await _entitlementsProvider.GetCurrentCapsAsync(userId).ConfigureAwait(false);
        // Uses userSettings.Recording with no null check on userSettings.
        return _effectiveSettingsProvider.ComputeRecording(userSettings.Recording, caps);
    }

    /// <summary>
    /// Extract value JSON from settings object for a specific category and key.
    /// </summary>
    /// <param name="settings">Settings object.</param>
    /// <param name="category">Setting category.</param>
    /// <param name="key">Setting key.</param>
    /// <returns>JSON value or null if not found.</returns>
    private static string? ExtractValueJson(VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings settings, string category, string key)
    {
        if (settings == null) return null;

        try
        {
            // Serializes the whole settings object on each call; PublishBatchChangesAsync does
            // this twice per path.
            var settingsJson = JsonSerializer.SerializeToElement(settings, JsonDefaults.Options);
            
            if (settingsJson.ValueKind != JsonValueKind.Object || !settingsJson.TryGetProperty(category, out var categoryElement))
                return null;

            // Navigate through nested keys using dot notation
            var keyParts = key.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var current = categoryElement;
            
            foreach (var keyPart in keyParts)
            {
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(keyPart, out current))
                    return null;
            }

            return JsonSerializer.Serialize(current, JsonDefaults.Options);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Compare two JSON strings for semantic equality.
    /// </summary>
    /// <param name="a">First JSON string.</param>
    /// <param name="b">Second JSON string.</param>
    /// <returns>True if JSON values are semantically equal.</returns>
    private static bool IsJsonEqual(string? a, string? b)
    {
        // Null equals only null, so a value missing from the store never counts as unchanged.
        if (a == null || b == null) return a == b;
        
        // Handle empty strings
        if (string.IsNullOrWhiteSpace(a) && string.IsNullOrWhiteSpace(b)) return true;
        
        try
        {
            var jsonA = JsonNode.Parse(a);
            var jsonB = JsonNode.Parse(b);
            // Compares structure, so whitespace and property order do not matter, e.g.
            // {"a":1,"b":2} equals {"b":2,"a":1}.
            return JsonNode.DeepEquals(jsonA, jsonB);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks whether a category + key path is a known, settable setting path.
    /// Settings paths are client-controlled (CWE-20).
    /// </summary>
    private static bool IsKnownSettingPath(string category, string key)
    {
        // Names are case-sensitive and must match the camelCase JSON names.
        return category switch
        {
            "recording" => key is "autoRecord" or "resolution" or "qualityPreset" or "framerate"
                or "recordAudio" or "gameAudioSource" or "microphoneEnabled" or "microphoneDevice"
                or "recordControllerInput" or "recordKeyboardMouseInput",
            "general" => key is "startWithWindows" or "minimizeToTray" or "checkForUpdates",
            "advanced" => key is "debugMode" or "logLevel",
            _ => false,
        };
    }
}

/// <summary>Copies the clamped paths, effective values and path errors of one
/// SettingsPatchResult into another.</summary>
internal static class SettingsPatchResultExtensions
{
    public static SettingsPatchResult TransferBackingStores(this SettingsPatchResult target, SettingsPatchResult source)
    {
        // Appends to whatever the target already has; the target is returned so calls can be
        // chained.
        foreach (var cp in source.ClampedPaths)
            target.AddClamped(cp);
        foreach (var kvp in source.EffectiveValues)
            target.AddEffective(kvp.Key, kvp.Value);
        foreach (var kvp in source.PathErrors)
            target.AddPathError(kvp.Key, kvp.Value);
        return target;
    }
}

/// <summary>
/// Result of a single setting update operation.
/// </summary>
public sealed class SettingUpdateResult
{
    public required bool Success { get; init; }
    public required string? Reason { get; init; }
    public string? EffectiveValueJson { get; init; }
}
