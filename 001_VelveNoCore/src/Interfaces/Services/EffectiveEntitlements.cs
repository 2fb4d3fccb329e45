/*
 * Holds the entitlements a plan grants as plain mutable data: plan id and name, a caps object
 * nesting its monthly machine-learning limits, and a temporary flag with optional expiry, pending
 * plan id and message. Every property has an initializer, so a new instance already carries a full
 * default set of caps.
 */
using System;
using VelveNo.Models.Generated;
using VelveNo.Policies;

namespace VelveNo.Core.Interfaces.Services
{
    public class EffectiveEntitlements
    {
        public string PlanId { get; set; } = string.Empty;
        public string PlanName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as a default caps instance rather than null, so Caps.MLLimits can be read
        /// straight away unless a caller assigns null.
        /// </summary>
        public PlanEntitlementCaps Caps { get; set; } = new PlanEntitlementCaps();
        public bool IsTemporary { get; set; }
        public DateTime? ExpiresAt { get; set; }
        public string? PendingPlanId { get; set; }
        public string? Message { get; set; }
    }

    public class PlanEntitlementCaps
    {
        public string MaxResolution { get; set; } = "1080p";
        public int MaxFps { get; set; } = 60;
        public bool AllowControllerInput { get; set; } = true;
        public int CloudStorageGB { get; set; } = 10;
        public int RetentionDays { get; set; } = 7;
        public bool AllowMicrophone { get; set; } = false;
        public bool AllowAutoDelete { get; set; } = false;
        public MLUsageLimits MLLimits { get; set; } = new MLUsageLimits();
    }

    public class MLUsageLimits
    {
        public int AnalysisRequestsPerMonth { get; set; } = 0;
    }
}
