/*
 * Immutable record pairing the user and effective settings JSON with entitlement caps, clamped
 * field names and the entitlement expiry time.
 */
using System;
using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

public sealed record ConfigSnapshot(
    string UserSettingsJson,
    string EffectiveSettingsJson,
    EntitlementCaps Caps,
    string[] ClampedFields,
    DateTimeOffset EntitlementsExpiresAt)
{
    /// <summary>
    /// Built anew on each access with "{}" JSON, Free caps and expiry set to now, so
    /// EntitlementsValid is already false.
    /// </summary>
    public static ConfigSnapshot Empty => new(
        "{}",
        "{}",
        EntitlementCaps.ForPlan("Free"),
        Array.Empty<string>(),
        DateTimeOffset.UtcNow);

    public bool EntitlementsValid => EntitlementsExpiresAt > DateTimeOffset.UtcNow;
}
