namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Keys the backend publishes inside the entitlement envelope's policy bag.
/// </summary>
public static class PolicyKeys
{
    // List<string>, "WxH:fps"
    public const string ResolutionOrder = "ResolutionOrder";

    // List<int>
    public const string ValidFramerates = "ValidFramerates";

    // List<string>
    public const string QualityPresets = "QualityPresets";
}
