/*
 * Resolves a user's effective entitlements by int id or guid, checks access to a named feature,
 * and returns a plan's caps synchronously by plan id.
 */
namespace VelveNo.Core.Interfaces.Services;

public interface IEntitlementService
{
    Task<EffectiveEntitlements> GetEffectiveEntitlementsAsync(int userId);
    PlanEntitlementCaps GetPlanEntitlements(string planId);
    Task<bool> CanAccessFeatureAsync(int userId, string featureName);

    /// <summary>Guid-lookup twin of <see cref="GetEffectiveEntitlementsAsync(int)"/>.</summary>
    Task<EffectiveEntitlements> GetEffectiveEntitlementsAsync(Guid userGuid);
}
