namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Configuration options for entitlements management
/// </summary>
public sealed class EntitlementsOptions
{
    /// <summary>
    /// Leeway in seconds for refreshing entitlement envelope before expiry.
    /// </summary>
    public int EnvelopeLeewaySeconds { get; set; } = 120; // 2 minutes
}
