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
        maxResolution: "1080p",
        maxFps: 60,
        allowMic: true,
        allowControllerInput: true,
        cloudStorageGB: 5,
        maxBitrateMbps: 20,
        allowAutoDelete: true,
        schemaVersion: 1);

    /// <summary>
    /// Envelope expiration timestamp in Unix seconds
    /// </summary>
    public long ExpiresAtUnix { get; set; }
}
