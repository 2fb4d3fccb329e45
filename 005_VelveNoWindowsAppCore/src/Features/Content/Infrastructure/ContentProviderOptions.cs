using System;

namespace VelveNo.WindowsApp.Core.Features.Content.Infrastructure;

/// <summary>
/// Configuration options for the Content Provider.
/// </summary>
public sealed class ContentProviderOptions
{
    /// <summary>
    /// Directory for local content overrides (optional).
    /// When set, content in this directory takes precedence over packaged content.
    /// </summary>
    public string? OverrideDirectory { get; set; }

    /// <summary>
    /// Whether local content overrides are enabled.
    /// When false, disk content is ignored entirely: packaged content loads
    /// and hot-reload never fires. Defaults to true.
    /// </summary>
    public bool EnableOverrides { get; set; } = true;

    /// <summary>
    /// When true, disk content in <see cref="OverrideDirectory"/> is trusted
    /// only while Policy Studio is running. With Studio closed, packaged
    /// content is used. Defaults to true.
    /// </summary>
    public bool OverridesRequirePolicyStudio { get; set; } = true;

    /// <summary>
    /// How often the Policy Studio liveness guard is polled, so closing the
    /// tool withdraws overrides without waiting for the next file change.
    /// Defaults to 2 seconds.
    /// </summary>
    public TimeSpan PolicyStudioCheckInterval { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Enable hot-reload via file system watcher.
    /// Only applies when OverrideDirectory is set.
    /// </summary>
    public bool EnableHotReload { get; set; } = true;
}
