/*
 * Builds a static catalog of the Free, Pro and Elite plans keyed by plan id. Prices, retention, ML
 * allowances and display text are set here, while resolution, fps, storage, bitrate and
 * auto-delete come from EntitlementCaps.ForPlan through FeaturesFromPolicyCaps. The catalog is
 * filled once, when the class is first used. Every lookup goes through GetPlan, which falls back
 * to the Free entry for a null or unknown id, so GetPrice, IsUpgrade and GetEntitlementCaps all
 * treat such an id as Free.
 */
using VelveNo.Core.Interfaces.Services;
using VelveNo.Policies;

namespace VelveNo.Core.Configuration;

public static class SubscriptionPlans
{
    /// <summary>
    /// Keys use the default ordinal comparer, so lookups are case-sensitive: GetPlan("pro") misses
    /// and returns the Free entry.
    /// </summary>
    public static readonly Dictionary<string, PlanConfiguration> Plans = new()
    {
        ["Free"] = new PlanConfiguration
        {
            Id = "Free",
            Name = "Free",
            DisplayName = "Free Plan",
            Description = "",
            Price = 0m,
            Features = FeaturesFromPolicyCaps("Free", allowMicrophone: true, allowControllerInput: true,
                allowReviewToolkit: false, retentionDays: 60, mlLimits: new MLUsageLimits
                {
                    AnalysisRequestsPerMonth = 0
                }),
            DisplayFeatures = new[]
            {
                "Every match recorded, up to 1080p60",
                "5GB cloud storage, kept 60 days",
                "Clips and share links",
                "One full breakdown, on us"
            }
        },

        ["Pro"] = new PlanConfiguration
        {
            Id = "Pro",
            Name = "Pro",
            DisplayName = "Pro Plan",
            Description = "",
            Price = 9.99m,
            Features = FeaturesFromPolicyCaps("Pro", allowMicrophone: true, allowControllerInput: true,
                allowReviewToolkit: true, retentionDays: 0, mlLimits: new MLUsageLimits
                {
                    AnalysisRequestsPerMonth = 100
                }),
            DisplayFeatures = new[]
            {
                "Everything in Free",
                "100 full breakdowns a month",
                "50GB cloud storage, kept while subscribed",
                "Playback speed and batch analysis",
                "Priority support"
            }
        },

        ["Elite"] = new PlanConfiguration
        {
            Id = "Elite",
            Name = "Elite",
            DisplayName = "Elite Plan",
            Description = "",
            Price = 19.99m,
            Features = FeaturesFromPolicyCaps("Elite", allowMicrophone: true, allowControllerInput: true,
                allowReviewToolkit: true, retentionDays: 0, mlLimits: new MLUsageLimits
                {
                    AnalysisRequestsPerMonth = 250
                }),
            DisplayFeatures = new[]
            {
                "Everything in Pro",
                "250 full breakdowns a month",
                "250GB cloud storage, kept while subscribed"
            }
        }
    };

    /// <summary>
    /// Returns Free for a null or non-matching id. For example, "Enterprise" resolves to Free, with
    /// price 0 and 60-day retention.
    /// </summary>
    public static PlanConfiguration GetPlan(string planId)
    {
        return planId is null || !Plans.TryGetValue(planId, out var plan)
            ? Plans["Free"]
            : plan;
    }

    public static decimal GetPrice(string planId)
    {
        return GetPlan(planId).Price;
    }

    /// <summary>
    /// Decides by price alone. Free to Pro compares 9.99 &gt; 0 and is an upgrade, Elite to Pro
    /// compares 9.99 &gt; 19.99 and is not, and equal prices such as Pro to Pro give false.
    /// </summary>
    public static bool IsUpgrade(string? currentPlanId, string newPlanId)
    {
        // The null-forgiving operator only quiets the compiler. GetPlan maps a null current plan
        // to Free, so any paid target then counts as an upgrade.
        var currentPrice = GetPlan(currentPlanId!).Price;
        var newPrice = GetPlan(newPlanId).Price;
        return newPrice > currentPrice;
    }

    /// <summary>
    /// Merges the policy caps for planId with the flags passed in. allowReviewToolkit turns custom
    /// playback speed, export and batch operations on or off together, while controller overlay and
    /// frame-by-frame are set true for every plan built here.
    /// </summary>
    private static PlanFeatures FeaturesFromPolicyCaps(
        string planId,
        bool allowMicrophone,
        bool allowControllerInput,
        bool allowReviewToolkit,
        int retentionDays,
        MLUsageLimits mlLimits)
    {
        // Runs inside the Plans initializer, once per plan, so an exception here surfaces as a
        // TypeInitializationException on first use of SubscriptionPlans.
        var caps = EntitlementCaps.ForPlan(planId);
        return new PlanFeatures
        {
            MaxResolution = caps.MaxResolution,
            MaxFps = caps.MaxFps,
            CloudStorageGB = caps.MaxStorageGB,
            AllowMicrophone = allowMicrophone,
            AllowControllerInput = allowControllerInput,
            AllowControllerOverlay = true,
            AllowFrameByFrame = true,
            AllowCustomPlaybackSpeed = allowReviewToolkit,
            AllowVideoExport = allowReviewToolkit,
            AllowBatchOperations = allowReviewToolkit,
            RetentionDays = retentionDays,
            MLLimits = mlLimits,
            AllowAutoDelete = caps.AllowAutoDelete,
            MaxBitrateMbps = caps.MaxBitrateMbps
        };
    }

    /// <summary>
    /// Get entitlement caps for a specific plan as a PlanEntitlementCaps object.
    /// </summary>
    public static PlanEntitlementCaps GetEntitlementCaps(string planId)
    {
        // Copies a subset of the resolved plan's features; the review-toolkit flags, overlay,
        // frame-by-frame and bitrate are not carried into the returned caps.
        var plan = GetPlan(planId);
        return new PlanEntitlementCaps
        {
            MaxResolution = plan.Features.MaxResolution,
            MaxFps = plan.Features.MaxFps,
            AllowMicrophone = plan.Features.AllowMicrophone,
            AllowControllerInput = plan.Features.AllowControllerInput,
            CloudStorageGB = plan.Features.CloudStorageGB,
            RetentionDays = plan.Features.RetentionDays,
            MLLimits = plan.Features.MLLimits,
            AllowAutoDelete = plan.Features.AllowAutoDelete
        };
    }
}

/// <summary>
/// Price is what GetPrice returns and IsUpgrade compares. DisplayFeatures are text lines kept
/// separate from the limits held in Features.
/// </summary>
public class PlanConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public PlanFeatures Features { get; set; } = new();
    public string[] DisplayFeatures { get; set; } = Array.Empty<string>();
}

/// <summary>
/// FeaturesFromPolicyCaps assigns every member, so these defaults matter only for instances created
/// elsewhere.
/// </summary>
public class PlanFeatures
{
    public string MaxResolution { get; set; } = "1080p";
    public int MaxFps { get; set; } = 60;
    public bool AllowMicrophone { get; set; } = true;
    public bool AllowControllerInput { get; set; } = true;
    public bool AllowControllerOverlay { get; set; }
    public bool AllowFrameByFrame { get; set; }
    public bool AllowCustomPlaybackSpeed { get; set; }
    public bool AllowVideoExport { get; set; }
    public bool AllowBatchOperations { get; set; }
    public int CloudStorageGB { get; set; } = 10;
    public bool AllowAutoDelete { get; set; } = false;
    /// <summary>
    /// The catalog sets 60 for Free and 0 for Pro and Elite.
    /// </summary>
    public int RetentionDays { get; set; } = 7; // 0 = unlimited
    public MLUsageLimits MLLimits { get; set; } = new();
    public int MaxBitrateMbps { get; set; } = 20;
}
