/*
 * Carries a policy version, whether it is loaded, and its optional content source.
 */
namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

using VelveNo.Models.Content;

public sealed record PolicyVersionInfo(
    string Version,
    bool IsLoaded,
    ContentSource? Source);
