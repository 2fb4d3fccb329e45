/*
 * Entitlement data shapes. CachedEntitlements adds a cache timestamp and a JWS token string to the
 * expiry and plan fields it shares with EffectiveEntitlements, and both default to the Free plan.
 */
using VelveNo.Policies;
using System;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

public class CachedEntitlements
{
    public DateTimeOffset CachedAt { get; set; }
    /// <summary>
    /// Not initialised, so it stays DateTimeOffset.MinValue until set.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; set; }
    public EntitlementCaps Caps { get; set; } = EntitlementCaps.ForPlan("Free");
    public string PlanId { get; set; } = "Free";
    public string PlanName { get; set; } = "Free Plan";
    public string JwsToken { get; set; } = string.Empty;
}

public class EffectiveEntitlements
{
    public DateTimeOffset ExpiresAt { get; set; }
    public Policies.EntitlementCaps Caps { get; set; } = Policies.EntitlementCaps.ForPlan("Free");
    public string PlanId { get; set; } = "Free";
    public string PlanName { get; set; } = "Free Plan";
}
