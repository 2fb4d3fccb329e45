/*
 * Groups the settings sections under one root; each one starts as new(), so a fresh root has every
 * section with its own defaults, and none is null until a setter assigns one.
 */
namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

/// <summary>
/// Root application settings.
/// </summary>
public sealed class VelveNoAppSettings
{
    public RecordingSettings Recording { get; set; } = new();
    public StorageSettings Storage { get; set; } = new();
    public GameSettings Games { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public NetworkSettings Network { get; set; } = new();
    public AccountSettings Account { get; set; } = new();
}
