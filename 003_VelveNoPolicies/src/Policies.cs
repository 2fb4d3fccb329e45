/*
 * Static policy helpers clamp recording requests (resolution, frame rate, bitrate, microphone,
 * low-space warning, auto-delete) to a plan's caps. EntitlementCaps.ForPlan maps a plan name to a
 * caps record, and callers pass those cap values into RecordingPolicy and StoragePolicy. The
 * required-plan lookups walk the plans in order and ask ForPlan for each one until a plan admits
 * the request. PolicyVersion exposes a contract number and a tolerance for comparing versions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelveNo.Policies
{
    public static class RecordingPolicy
    {
        /// <summary>
        /// Ordered lowest to highest, with native ranked above 4K; the index comparisons in
        /// ClampResolution and CanUseResolution depend on this order.
        /// </summary>
        private static readonly string[] ResolutionOrder = new[] { "720p", "1080p", "1440p", "4K", "native" };
        private static readonly int[] ValidFramerates = new[] { 30, 60, 120 };
        /// <summary>
        /// Listed cheapest first, so the required-plan lookups return the lowest plan that fits.
        /// </summary>
        private static readonly string[] PlanOrder = new[] { "Free", "Pro", "Elite" };

        public static IReadOnlyList<string> ResolutionOrderView => ResolutionOrder;
        public static IReadOnlyList<int> ValidFrameratesView => ValidFramerates;

        public static string ClampResolution(string requested, string maxAllowed)
        {
            if (string.IsNullOrWhiteSpace(requested)) requested = "1080p";
            // An unlimited cap returns the request as given, without normalizing it.
            if (maxAllowed == "unlimited") return requested;

            // Parse and normalize both
            var req = NormalizeResolution(requested);
            var max = NormalizeResolution(maxAllowed) ?? "1080p";
            // A 4K cap also admits native, even though native sits above 4K in the order.
            if (req == "native" && max == "4K") return "native";
            // An unrecognised request falls back to the cap itself.
            if (req == null) return max;

            var reqIdx = Array.IndexOf(ResolutionOrder, req);
            var maxIdx = Array.IndexOf(ResolutionOrder, max);
            // The lower index picks the smaller of the two. For example, 2160p normalizes to 4K at
            // index 3 and a 1440p cap is index 2, so 1440p is returned.
            var minIdx = Math.Min(reqIdx, maxIdx);
            return ResolutionOrder[minIdx];
        }

        private static string? NormalizeResolution(string? value)
        {
            var normalized = value?.Trim().ToLowerInvariant();
            // Matching ignores case and surrounding whitespace, 2160p is an alias of 4K, and
            // anything else yields null.
            return normalized switch
            {
                "720p" => "720p",
                "1080p" => "1080p",
                "1440p" => "1440p",
                "4k" or "2160p" => "4K",
                "native" => "native",
                _ => null
            };
        }

        public static int ClampFps(int requested, int maxAllowed)
        {
            if (!ValidFramerates.Contains(requested))
            {
                // An unsupported rate is rounded down to the nearest supported one, so 90 becomes
                // 60. Below 30 nothing matches, so 30 is used.
                requested = ValidFramerates.Where(f => f <= requested).DefaultIfEmpty(30).Max();
            }

            // A cap of 0 means no frame-rate limit, which is what the Pro and Elite caps use.
            if (maxAllowed == 0) return requested;
            return Math.Min(requested, maxAllowed);
        }

        public static bool AllowMic(bool requested, bool entitlementAllows)
            => requested && entitlementAllows;

        public static bool AllowControllerInput(bool requested, bool entitlementAllows)
            => requested;

        public static int ClampBitrate(int requestedMbps, int maxMbps)
        {
            // A zero or negative request gets a default of 10 Mbps, and that default is not
            // checked against the cap.
            if (requestedMbps <= 0) return 10;
            return Math.Min(requestedMbps, maxMbps);
        }

        public static bool CanUseResolution(string requested, string maxAllowed)
        {
            if (maxAllowed == "unlimited") return true;
            var normalizedRequested = NormalizeResolution(requested);
            if (normalizedRequested is null) return false;

            var normalizedMax = NormalizeResolution(maxAllowed) ?? "1080p";
            if (normalizedRequested == "native" && normalizedMax == "4K") return true;

            var reqIdx = Array.IndexOf(ResolutionOrder, normalizedRequested);
            var maxIdx = Array.IndexOf(ResolutionOrder, normalizedMax);
            return reqIdx <= maxIdx;
        }

        public static string GetRequiredPlanForResolution(string resolution)
        {
            // Free caps resolution at 1080p and Pro is unlimited, so 4K resolves to Pro. When no
            // plan fits, the last plan, Elite, is returned.
            return PlanOrder.FirstOrDefault(plan =>
                CanUseResolution(resolution, EntitlementCaps.ForPlan(plan).MaxResolution))
                ?? PlanOrder[^1];
        }

        public static string GetRequiredPlanForFps(int fps)
        {
            return PlanOrder.FirstOrDefault(plan =>
            {
                var maxFps = EntitlementCaps.ForPlan(plan).MaxFps;
                // A cap of 0 or less counts as unlimited. For example, 120 fps exceeds Free's 60,
                // so Pro is returned.
                return maxFps <= 0 || fps <= maxFps;
            }) ?? PlanOrder[^1];
        }
    }

    public sealed record EntitlementCaps(
        string MaxResolution = "1080p",
        int MaxFps = 60,
        bool AllowMic = true,
        bool AllowControllerInput = true,
        int MaxBitrateMbps = 20,
        int MaxStorageGB = 5,
        bool AllowAutoDelete = true,
        int PolicyVersion = 1)
    {
        /// <summary>
        /// Matching ignores case, and null or any unknown name gets the Free caps.
        /// </summary>
        public static EntitlementCaps ForPlan(string plan) => plan?.ToLowerInvariant() switch
        {
            "elite" => new EntitlementCaps(
                MaxResolution: "unlimited",
                MaxFps: 0,
                AllowMic: true,
                AllowControllerInput: true,
                MaxBitrateMbps: 50,
                MaxStorageGB: 250,
                AllowAutoDelete: true,
                PolicyVersion: 1
            ),
            "pro" => new EntitlementCaps(
                MaxResolution: "unlimited",
                MaxFps: 0,
                AllowMic: true,
                AllowControllerInput: true,
                MaxBitrateMbps: 30,
                MaxStorageGB: 50,
                AllowAutoDelete: true,
                PolicyVersion: 1
            ),
            _ => new EntitlementCaps(
                MaxResolution: "1080p",
                MaxFps: 60,
                AllowMic: true,
                AllowControllerInput: true,
                MaxBitrateMbps: 20,
                MaxStorageGB: 5,
                AllowAutoDelete: true,
                PolicyVersion: 1
            )
        };
    }

    /// <summary>
    /// Helper for computing low space warning thresholds.
    /// </summary>
    public static class StoragePolicy
    {
        /// <summary>
        /// Calculates the recommended low space warning threshold in GB.
        /// </summary>
        public static int ClampLowSpaceWarningGB(int requestedGB, int maxStorageGB)
        {
            const int minWarningGB = 1;
            // Integer division gives a 25 GB ceiling for 250 GB of storage. For 5 GB it gives 0,
            // which is raised to 1.
            var maxWarningGB = Math.Max(1, maxStorageGB / 10); // Max warning is 10% of storage
            if (requestedGB < minWarningGB) return minWarningGB;
            if (requestedGB > maxWarningGB) return maxWarningGB;
            return requestedGB;
        }

        /// <summary>
        /// Returns whether auto-delete is allowed based on entitlement.
        /// </summary>
        public static bool AllowAutoDelete(bool requested, bool capAllowsAutoDelete)
            => requested && capAllowsAutoDelete;
    }

    /// <summary>
    /// Contract version for policy clients and tests.
    /// </summary>
    public static class PolicyVersion
    {
        public const int Version = 1;

        public static bool IsCompatible(int otherVersion)
        {
            // With Version at 1, peers reporting 0, 1 or 2 are accepted.
            return Math.Abs(Version - otherVersion) <= 1; // Allow 1 version diff
        }

        public static string GetVersionString()
            => $"VelveNo.Policies v{Version}";
    }
}
