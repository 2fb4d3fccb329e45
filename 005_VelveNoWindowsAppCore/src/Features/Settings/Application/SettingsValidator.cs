/*
 * Checks one setting value, addressed by category and key, against fixed allowed values, numeric
 * ranges and JSON shape, and for recording keys against the caller's entitlement caps. Validate
 * routes to one per-category method, each of which switches on the key; a key its category does
 * not know is logged and accepted, while an unknown category is rejected. Reading a JsonElement as
 * the wrong kind throws, and Validate turns that and any other exception into an Invalid result
 * carrying the exception message, so callers get a ValidationResult rather than an exception.
 * Checking recordingsPath can also create a directory on disk.
 */
using System;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Validates setting values against business rules and entitlements
/// </summary>
public sealed class SettingsValidator : ISettingsValidator
{
    private readonly ILogger<SettingsValidator> _logger;
    
    // Valid enum values
    private static readonly string[] ValidResolutions = { "720p", "1080p", "1440p", "4K", "native" };
    /// <summary>
    /// The allowed-value tables are matched ordinally and case-sensitively, so "4K" passes but "4k"
    /// is rejected, and "Dark" fails as a theme.
    /// </summary>
    private static readonly int[] ValidFramerates = { 30, 60, 120 };
    private static readonly string[] ValidQualityPresets = { "low", "medium", "high", "ultra", "custom" };
    private static readonly string[] ValidThemes = { "dark", "light", "system" };
    private static readonly string[] ValidSyncFrequencies = { "realtime", "hourly", "daily", "manual" };
    /// <summary>
    /// Only these exact pattern strings are accepted; the same tokens in another order, or with
    /// different separators, are rejected.
    /// </summary>
    private static readonly string[] ValidFileNamingPatterns = 
    { 
        "{game}_{mode}_{date}_{time}",
        "{game}_{timestamp}",
        "{date}_{game}_{time}",
        "{game}_{mode}_{date}_{time}_{match}",
        "{game}_{timestamp}_{match}"
    };
    
    public SettingsValidator(ILogger<SettingsValidator> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
    
    /// <summary>
    /// caps is read only for recording keys.
    /// </summary>
    public ValidationResult Validate(
        string category,
        string key,
        JsonElement value,
        EntitlementCaps caps)
    {
        try
        {
            // Category names must match exactly; "Recording" with a capital letter falls to the
            // default arm and is rejected.
            return category switch
            {
                "recording" => ValidateRecordingSetting(key, value, caps),
                "storage" => ValidateStorageSetting(key, value),
                "games" => ValidateGamesSetting(key, value),
                "appearance" => ValidateAppearanceSetting(key, value),
                "notifications" => ValidateNotificationsSetting(key, value),
                "network" => ValidateNetworkSetting(key, value),
                "account" => ValidateAccountSetting(key, value),
                _ => ValidationResult.Invalid($"Unknown settings category: {category}")
            };
        }
        catch (Exception ex)
        {
            // Reached when a handler reads the value as the wrong kind, for example GetInt32 on a
            // string framerate throws InvalidOperationException, or when the path handling or
            // policy calls throw.
            _logger.LogError(ex, "Error validating setting {Category}/{Key}", category, key);
            return ValidationResult.Invalid($"Validation error: {ex.Message}");
        }
    }
    
    private ValidationResult ValidateRecordingSetting(string key, JsonElement value, EntitlementCaps caps)
    {
        switch (key)
        {
            case "resolution":
            {
                var str = value.GetString();
                // A JSON null or an empty string fails here, before any entitlement check runs.
                if (string.IsNullOrEmpty(str) || !Array.Exists(ValidResolutions, v => string.Equals(v, str, StringComparison.Ordinal)))
                    return ValidationResult.Invalid($"Invalid resolution: {str}");
                // Only names from the table reach RecordingPolicy, which decides against the
                // plan's maximum resolution and supplies the plan name used in the message.
                if (!RecordingPolicy.CanUseResolution(str, caps.MaxResolution))
                {
                    var required = RecordingPolicy.GetRequiredPlanForResolution(str);
                    return ValidationResult.Invalid($"Resolution {str} requires {required} plan or higher");
                }
                return ValidationResult.Valid();
            }
            case "framerate":
            {
                // A non-integer value such as 59.94 or "60" throws here and is reported through
                // Validate's catch.
                var fps = value.GetInt32();
                if (!Array.Exists(ValidFramerates, v => v == fps))
                    return ValidationResult.Invalid($"Invalid framerate: {fps}. Must be 30, 60, or 120");
                // A MaxFps of zero or below means no frame-rate cap: fps 120 with MaxFps 60 is
                // rejected, while fps 120 with MaxFps 0 is accepted.
                if (caps.MaxFps > 0 && fps > caps.MaxFps)
                {
                    var required = RecordingPolicy.GetRequiredPlanForFps(fps);
                    return ValidationResult.Invalid($"{fps} FPS requires {required} plan or higher");
                }
                return ValidationResult.Valid();
            }
            case "microphoneEnabled":
                // Only turning the microphone on is gated, so false passes on every plan; a
                // non-boolean value makes GetBoolean throw.
                if (value.GetBoolean() && !caps.AllowMic)
                    return ValidationResult.Invalid("Microphone recording requires Pro plan or higher");
                return ValidationResult.Valid();
            case "qualityPreset":
            {
                var str = value.GetString();
                if (string.IsNullOrEmpty(str) || !Array.Exists(ValidQualityPresets, v => string.Equals(v, str, StringComparison.Ordinal)))
                    return ValidationResult.Invalid($"Invalid quality preset: {str}");
                return ValidationResult.Valid();
            }
            case "autoRecord":
            case "recordAudio":
                return ValidateBoolean(value);
            case "gameAudioSource":
            case "microphoneDevice":
                return ValidateNonEmptyString(value);
            case "gameSpecificInputMethods":
                return ValidateInputMethodMap(value);
            // Unknown keys are accepted with only a warning, here and in every other category, so
            // a misspelled key is not rejected.
            default:
                _logger.LogWarning("Unknown recording setting key: {Key}", key);
                return ValidationResult.Valid();
        }
    }

    private ValidationResult ValidateStorageSetting(string key, JsonElement value)
    {
        switch (key)
        {
            case "recordingsPath":
            {
                var path = value.GetString();
                if (string.IsNullOrWhiteSpace(path))
                    return ValidationResult.Invalid("Recordings path cannot be empty");
                try
                {
                    // Environment variables such as %USERPROFILE% are expanded first. Any failure,
                    // such as illegal path characters or denied access, becomes an Invalid result
                    // carrying the exception message.
                    var expanded = Environment.ExpandEnvironmentVariables(path);
                    // Only the parent of the expanded path is created, never the path itself: for
                    // C:\Clips\VelveNo that is C:\Clips. A drive root has a null parent, so
                    // nothing is created.
                    var root = System.IO.Path.GetDirectoryName(expanded);
                    if (!string.IsNullOrEmpty(root) && !System.IO.Directory.Exists(root))
                        System.IO.Directory.CreateDirectory(root);
                }
                catch (Exception ex)
                {
                    return ValidationResult.Invalid($"Invalid recordings path: {ex.Message}");
                }
                return ValidationResult.Valid();
            }
            case "maxStorageGB":
            {
                var gb = value.GetInt32();
                // Bounds are inclusive: 10 and 1000 pass, while 9 and 1001 fail.
                if (gb < 10 || gb > 1000)
                    return ValidationResult.Invalid("Max storage must be between 10 and 1000 GB");
                return ValidationResult.Valid();
            }
            case "lowSpaceWarningGB":
            {
                var gb = value.GetInt32();
                // Bounds are inclusive from 1 to 100, and this value is not compared with
                // maxStorageGB.
                if (gb < 1 || gb > 100)
                    return ValidationResult.Invalid("Low space warning must be between 1 and 100 GB");
                return ValidationResult.Valid();
            }
            case "fileNamingPattern":
            {
                var pattern = value.GetString();
                if (string.IsNullOrWhiteSpace(pattern))
                    return ValidationResult.Invalid("File naming pattern cannot be empty");
                if (!Array.Exists(ValidFileNamingPatterns, v => string.Equals(v, pattern, StringComparison.Ordinal)))
                    return ValidationResult.Invalid($"Invalid file naming pattern: {pattern}. Must be one of: {string.Join(", ", ValidFileNamingPatterns)}");
                return ValidationResult.Valid();
            }
            case "autoOrganize":
            case "autoDelete":
            case "deleteAfterSync":
            case "cloudStorageEnabled":
                return ValidateBoolean(value);
            default:
                _logger.LogWarning("Unknown storage setting key: {Key}", key);
                return ValidationResult.Valid();
        }
    }

    /// <summary>
    /// The key is never inspected; any game entry passes if it is true, false or an object, and an
    /// object's contents are not checked.
    /// </summary>
    private ValidationResult ValidateGamesSetting(string key, JsonElement value)
    {
        // Per-game settings are flexible - just check basic structure
        if (value.ValueKind != JsonValueKind.True && 
            value.ValueKind != JsonValueKind.False &&
            value.ValueKind != JsonValueKind.Object)
        {
            return ValidationResult.Invalid("Game settings must be boolean or object values");
        }
        return ValidationResult.Valid();
    }

    private ValidationResult ValidateAppearanceSetting(string key, JsonElement value)
    {
        switch (key)
        {
            case "theme":
            {
                var theme = value.GetString();
                if (string.IsNullOrEmpty(theme) || !Array.Exists(ValidThemes, v => string.Equals(v, theme, StringComparison.Ordinal)))
                    return ValidationResult.Invalid($"Invalid theme: {theme}. Must be dark, light, or system");
                return ValidationResult.Valid();
            }
            default:
                _logger.LogWarning("Unknown appearance setting key: {Key}", key);
                return ValidationResult.Valid();
        }
    }

    private ValidationResult ValidateNotificationsSetting(string key, JsonElement value)
    {
        switch (key)
        {
            case "systemNotifications":
            case "soundEnabled":
                return ValidateBoolean(value);
            case "events":
                // Only the shape is checked; the entries inside the events object are not
                // validated.
                if (value.ValueKind != JsonValueKind.Object)
                    return ValidationResult.Invalid("Notification events must be an object");
                return ValidationResult.Valid();
            default:
                _logger.LogWarning("Unknown notifications setting key: {Key}", key);
                return ValidationResult.Valid();
        }
    }

    private ValidationResult ValidateNetworkSetting(string key, JsonElement value)
    {
        switch (key)
        {
            case "syncFrequency":
            {
                var freq = value.GetString();
                if (string.IsNullOrEmpty(freq) || !Array.Exists(ValidSyncFrequencies, v => string.Equals(v, freq, StringComparison.Ordinal)))
                    return ValidationResult.Invalid($"Invalid sync frequency: {freq}");
                return ValidationResult.Valid();
            }
            case "syncEnabled":
            case "syncOnStartup":
                return ValidateBoolean(value);
            default:
                _logger.LogWarning("Unknown network setting key: {Key}", key);
                return ValidationResult.Valid();
        }
    }

    private ValidationResult ValidateAccountSetting(string key, JsonElement value)
    {
        switch (key)
        {
            case "shareUsageData":
                return ValidateBoolean(value);
            case "displayName":
            {
                var name = value.GetString();
                // A JSON null gives a null string and passes; only a length over 50 UTF-16
                // characters fails.
                if (name != null && name.Length > 50)
                    return ValidationResult.Invalid("Display name must be 50 characters or less");
                return ValidationResult.Valid();
            }
            case "bio":
            {
                var bio = value.GetString();
                if (bio != null && bio.Length > 500)
                    return ValidationResult.Invalid("Bio must be 500 characters or less");
                return ValidationResult.Valid();
            }
            case "avatar":
            {
                var avatar = value.GetString();
                // Null or empty clears the avatar and passes. Anything else must be an absolute,
                // well-formed URI, so a relative path like images/a.png fails.
                if (!string.IsNullOrEmpty(avatar) && !Uri.IsWellFormedUriString(avatar, UriKind.Absolute))
                    return ValidationResult.Invalid("Avatar must be a valid URL");
                return ValidationResult.Valid();
            }
            case "socialLinks":
                // Only the shape is checked; the link values inside are not validated.
                if (value.ValueKind != JsonValueKind.Object)
                    return ValidationResult.Invalid("Social links must be an object");
                return ValidationResult.Valid();
            default:
                _logger.LogWarning("Unknown account setting key: {Key}", key);
                return ValidationResult.Valid();
        }
    }
    
    /// <summary>
    /// Each property maps a game id to exactly "controller" or "kbm". A non-string value is treated
    /// as null and fails, the first bad entry ends the check, and an empty object passes.
    /// </summary>
    private static ValidationResult ValidateInputMethodMap(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
            return ValidationResult.Invalid("Value must be an object of game id -> input method");
        foreach (var prop in value.EnumerateObject())
        {
            var str = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : null;
            if (str != "controller" && str != "kbm")
                return ValidationResult.Invalid($"Input method for {prop.Name} must be 'controller' or 'kbm'");
        }
        return ValidationResult.Valid();
    }

    /// <summary>
    /// Checks the kind instead of calling GetBoolean, so a wrong kind gives a "must be a boolean"
    /// result rather than an exception message.
    /// </summary>
    private static ValidationResult ValidateBoolean(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
            return ValidationResult.Invalid("Value must be a boolean");
        return ValidationResult.Valid();
    }

    private static ValidationResult ValidateNonEmptyString(JsonElement value)
    {
        // JSON null, empty and whitespace-only strings all fail; a number or other non-string kind
        // makes GetString throw, which Validate reports.
        if (string.IsNullOrWhiteSpace(value.GetString()))
            return ValidationResult.Invalid("Value cannot be empty");
        return ValidationResult.Valid();
    }
}
