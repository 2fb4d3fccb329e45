namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

/// <summary>
/// Notification settings.
/// </summary>
public sealed class NotificationSettings
{
    /// <summary>
    /// Off by default, unlike SystemNotifications.
    /// </summary>
    public bool SoundEnabled { get; set; }

    public bool SystemNotifications { get; set; } = true;

    public NotificationEvents Events { get; set; } = new();
}

/// <summary>
/// Which events trigger notifications.
/// </summary>
public sealed class NotificationEvents
{
    /// <summary>
    /// Four events default to on; the three at the bottom default to off.
    /// </summary>
    public bool GameDetected { get; set; } = true;

    /// <summary>
    /// Notify when recording a match fails.
    /// </summary>
    public bool RecordingMatchFailed { get; set; } = true;

    /// <summary>
    /// Notify when recordings storage runs low.
    /// </summary>
    public bool StorageWarning { get; set; } = true;

    /// <summary>
    /// Notify when an application update is available.
    /// </summary>
    public bool UpdateAvailable { get; set; } = true;

    /// <summary>
    /// These three are opt-in, since a bool property with no initializer starts false.
    /// </summary>
    public bool RecordingMatchStarted { get; set; }
    public bool RecordingMatchStopped { get; set; }
    public bool AnalysisComplete { get; set; }
}
