namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

/// <summary>
/// Network and sync settings.
/// </summary>
public sealed class NetworkSettings
{
    /// <summary>Whether syncing is enabled.</summary>
    public bool SyncEnabled { get; set; } = true;

    /// <summary>
    /// How automatic syncing behaves when sync is enabled (for example <c>"realtime"</c>).
    /// </summary>
    public string SyncFrequency { get; set; } = "realtime";

    /// <summary>Run a sync pass on startup.</summary>
    public bool SyncOnStartup { get; set; } = true;
}
