using System.Text.Json;
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Utility for parsing entitlements payloads including embedded rkdcaps claims
/// </summary>
public static class EntitlementsPayloadParser
{
    /// <summary>
    /// Parses rkdcaps claim from JWT payload if present.
    ///
    /// rkdcaps is a JSON-encoded string whose caps use camelCase contract keys,
    /// mapped through <see cref="EntitlementsCapsMapper"/>.
    /// </summary>
    public static bool TryParseCapsFromRkdCapsClaim(JsonElement root, out EntitlementCaps caps, out string? error)
    {
        // Caps start as the Free plan, so every failure path below still hands back usable caps.
        caps = EntitlementCaps.ForPlan("Free"); // Default fallback
        error = null;

        // False means the claim is absent; true means it was present, even when error is set and
        // caps stayed Free.
        if (!root.TryGetProperty("rkdcaps", out var rkdCapsElement))
        {
            return false; // No rkdcaps claim present
        }

        try
        {
            // GetString throws for a non-string claim, and the catch below turns that into an
            // error result.
            var rkdCapsJson = rkdCapsElement.GetString();
            if (string.IsNullOrEmpty(rkdCapsJson))
            {
                error = "Empty rkdcaps claim";
                return true;
            }

            // Parse the rkdcaps JSON
            using var rkdCapsDocument = JsonDocument.Parse(rkdCapsJson);
            var rkdCapsRoot = rkdCapsDocument.RootElement;

            // Check version
            if (!rkdCapsRoot.TryGetProperty("ver", out var versionElement) || versionElement.GetInt32() != 1)
            {
                error = "Invalid or missing version in rkdcaps payload";
                return true;
            }

            // Extract caps
            if (rkdCapsRoot.TryGetProperty("caps", out var capsElement))
            {
                caps = EntitlementsCapsMapper.MapFromApiCaps(capsElement);
            }
            else if (rkdCapsRoot.TryGetProperty("planId", out var planIdElement))
            {
                // Fallback to planId resolution if caps not directly provided
                var planValue = planIdElement.GetString() ?? "Free";
                caps = EntitlementsCapsMapper.MapFromPlanId(planValue);
            }

            return true;
        }
        catch (Exception ex)
        {
            error = $"Error parsing rkdcaps claim: {ex.Message}";
            return true;
        }
    }
}
