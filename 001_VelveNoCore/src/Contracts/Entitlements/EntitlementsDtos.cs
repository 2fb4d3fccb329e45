/*
 * Defines the wire shapes for an account's entitlements: plan caps with nested ML allowances, the
 * free analysis share state, the effective entitlements envelope and a signed token wrapper.
 * Property names are written in lower camel case in C# itself, so they serialize to matching JSON
 * names without a naming policy. The defaults describe a Free-like baseline of 1080p at 60 fps, 5
 * GB, 7-day retention and zero ML allowances.
 */
namespace VelveNo.Core.Contracts.Entitlements;

/// <summary>Monthly ML allowances carried inside the entitlement caps.</summary>
public sealed class MLUsageLimitsDto
{
    public int ocrRequestsPerMonth { get; init; }
    public int analysisRequestsPerMonth { get; init; }
    public int enhancementsPerMonth { get; init; }
}

/// <summary>The capabilities a plan grants.</summary>
public sealed class EntitlementsCapsDto
{
    /// <summary>
    /// Serialized as its display string through ResolutionJsonConverter, not as a number.
    /// </summary>
    public Resolution maxResolution { get; init; } = Resolution._1080p;
    public int maxFps { get; init; } = 60;
    public bool allowMicrophone { get; init; } = true;
    public bool allowControllerInput { get; init; } = true;
    public bool allowControllerOverlay { get; init; }
    public bool allowFrameByFrame { get; init; }
    public bool allowCustomPlaybackSpeed { get; init; }
    public bool allowVideoExport { get; init; }
    public bool allowBatchOperations { get; init; }
    public int cloudStorageGB { get; init; } = 5;
    public int retentionDays { get; init; } = 7;
    /// <summary>
    /// All three allowances default to zero, so caps left unset allow no ML operations.
    /// </summary>
    public MLUsageLimitsDto mlLimits { get; init; } = new()
    {
        ocrRequestsPerMonth = 0,
        analysisRequestsPerMonth = 0,
        enhancementsPerMonth = 0
    };
    public bool allowAutoDelete { get; init; }
    public int maxBitrateMbps { get; init; } = 20;
}

/// <summary>State of the free analysis share allowance.</summary>
public sealed class FreeAnalysisShareEntitlementDto
{
    public bool available { get; init; }
    public bool used { get; init; }
    public int remainingCount { get; init; }
}

/// <summary>The entitlements currently in effect for an account.</summary>
public sealed class EffectiveEntitlementsDto
{
    public int ver { get; init; } = 1;
    /// <summary>
    /// Defaults to Free (value 0) when unset, and is written by name through
    /// JsonStringEnumConverter.
    /// </summary>
    public PlanId planId { get; init; }
    public string planName { get; init; } = "Free Plan";
    public EntitlementsCapsDto caps { get; init; } = new();
    public bool isTemporary { get; init; }
    public string? expiresAt { get; init; }
    public PlanId? pendingPlanId { get; init; }
    public string? message { get; init; }
    public FreeAnalysisShareEntitlementDto? freeAnalysisShare { get; init; }
    public string? dunningStatus { get; init; }
    public string? graceEndsAtUtc { get; init; }
}

/// <summary>Signed entitlements token.</summary>
public sealed class EntitlementsJwsDto
{
    /// <summary>
    /// jws holds the signed token, and kid names the key a verifier should check it with.
    /// </summary>
    public string jws { get; init; } = string.Empty;
    public string expiresAtUtc { get; init; } = string.Empty;
    public string kid { get; init; } = string.Empty;
}
