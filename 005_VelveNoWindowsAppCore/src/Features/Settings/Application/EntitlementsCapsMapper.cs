using System.Text.Json;
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Shared entitlements → <see cref="EntitlementCaps"/> mapping.
///
/// Caps objects use camelCase contract keys; <see cref="MapFromApiCaps"/> maps
/// them to <see cref="EntitlementCaps"/>, and <see cref="MapFromPlanId"/>
/// resolves caps from a plan name.
/// </summary>
public static class EntitlementsCapsMapper
{
    /// <summary>
    /// Maps an API/JWT caps object (camelCase keys) to
    /// <see cref="EntitlementCaps"/>. Missing keys fall back to Free-equivalent
    /// defaults; an unrecognized maxResolution token falls back to "1080p".
    /// </summary>
    public static EntitlementCaps MapFromApiCaps(JsonElement capsElement)
    {
        var maxResolution = "1080p";
        if (capsElement.TryGetProperty("maxResolution", out var maxResElement))
        {
            var resValue = maxResElement.ValueKind == JsonValueKind.String
                ? maxResElement.GetString()
                : maxResElement.ToString();
            // Tokens may come with a leading underscore, such as "_1440p" as well as "1440p"; both
            // map to the same plain value.
            maxResolution = resValue switch
            {
                "720p" or "_720p" => "720p",
                "1080p" or "_1080p" => "1080p",
                "1440p" or "_1440p" => "1440p",
                "4K" or "_4K" => "4K",
                "native" => "native",
                "unlimited" => "unlimited",
                _ => "1080p"
            };
        }

        // Get calls throw if a key holds the wrong JSON type, for example a string maxFps; only
        // missing keys fall back to a default.
        var maxFps = capsElement.TryGetProperty("maxFps", out var fpsElement) ? fpsElement.GetInt32() : 60;
        var allowMic = capsElement.TryGetProperty("allowMicrophone", out var micElement) ? micElement.GetBoolean() : true;
        var allowControllerInput = capsElement.TryGetProperty("allowControllerInput", out var ctrlElement) ? ctrlElement.GetBoolean() : true;
        var cloudStorageGB = capsElement.TryGetProperty("cloudStorageGB", out var storageElement) ? storageElement.GetInt32() : 10;
        var maxBitrateMbps = capsElement.TryGetProperty("maxBitrateMbps", out var bitrateElement) ? bitrateElement.GetInt32() : 20;
        // Unlike the other flags, auto-delete defaults to off when its key is missing.
        var allowAutoDelete = capsElement.TryGetProperty("allowAutoDelete", out var autoDeleteElement) && autoDeleteElement.GetBoolean();

        return new EntitlementCaps(
            MaxResolution: maxResolution,
            MaxFps: maxFps,
            AllowMic: allowMic,
            AllowControllerInput: allowControllerInput,
            MaxBitrateMbps: maxBitrateMbps,
            MaxStorageGB: cloudStorageGB,
            AllowAutoDelete: allowAutoDelete,
            PolicyVersion: 1
        );
    }

    /// <summary>
    /// Resolves the caps set for a plan name via <see cref="EntitlementCaps.ForPlan"/>.
    /// </summary>
    public static EntitlementCaps MapFromPlanId(string planId)
    {
        return EntitlementCaps.ForPlan(planId);
    }
}
