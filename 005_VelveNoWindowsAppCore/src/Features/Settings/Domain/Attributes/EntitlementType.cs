/*
 * Enumerates entitlement kinds, with None marking no entitlement at all.
 */
namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

public enum EntitlementType
{
    None,
    MaxResolution,
    MaxFps,
    AllowMic,
    AllowControllerInput,
    CloudStorageGB,
    RetentionDays
}
