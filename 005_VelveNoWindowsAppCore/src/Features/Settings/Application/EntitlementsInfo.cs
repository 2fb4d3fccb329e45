using VelveNo.Policies;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Entitlements information combining caps from API with expiration metadata
/// </summary>
public class EntitlementsInfo
{
    /// <summary>
    /// Entitlement caps (limits)
    /// </summary>
    public EntitlementCaps Caps { get; set; } = new(
        MaxResolution: "1080p",
        MaxFps: 60,
        AllowMic: true,
        AllowControllerInput: true,
        MaxStorageGB: 5,
        MaxBitrateMbps: 20,
        AllowAutoDelete: true,
        PolicyVersion: 1);

    /// <summary>
    /// Envelope expiration timestamp in Unix seconds
    /// </summary>
    public long ExpiresAtUnix { get; set; }
}
