/*
 * Builds the first-run settings object. GetDefaults calls one private builder per section and
 * assembles the results into a single VelveNoAppSettings, logging before and after. Every builder
 * constructs new objects on each call, so callers can edit the returned settings without changing
 * what the next call produces. The only default not written as a literal is the recordings folder,
 * which is read from AppPaths.DefaultRecordingsRoot each time the storage section is built.
 */
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Default settings provider that creates baseline settings for first-run initialization
/// </summary>
public sealed class DefaultSettingsProvider : IDefaultSettingsProvider
{
    private readonly ILogger<DefaultSettingsProvider> _logger;

    public DefaultSettingsProvider(ILogger<DefaultSettingsProvider> logger)
    {
        // Rejecting a null logger here makes a missing dependency fail at construction rather than
        // on the first GetDefaults call.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Takes no input and reads no saved state, so every call returns an equivalent, freshly built
    /// settings tree.
    /// </summary>
    public VelveNoAppSettings GetDefaults()
    {
        _logger.LogInformation("Creating default settings for first-run initialization");

        var defaults = new VelveNoAppSettings
        {
            Recording = GetDefaultRecordingSettings(),
            Storage = GetDefaultStorageSettings(),
            Games = GetDefaultGameSettings(),
            Appearance = GetDefaultAppearanceSettings(),
            Notifications = GetDefaultNotificationSettings(),
            Network = GetDefaultNetworkSettings(),
            Account = GetDefaultAccountSettings()
        };

        _logger.LogInformation("Default settings created successfully");
        return defaults;
    }

    /// <summary>
    /// GameSpecificAudioDevices starts as an empty dictionary rather than null, so per-game device
    /// lookups work on first run. Microphone capture is off while game audio and both input-capture
    /// flags are on.
    /// </summary>
    private RecordingSettings GetDefaultRecordingSettings()
    {
        return new RecordingSettings
        {
            AutoRecord = true,
            QualityPreset = "medium",
            Framerate = 60,
            Resolution = "1080p",
            RecordAudio = true,
            GameAudioSource = "default", // Windows default audio
            GameSpecificAudioDevices = new Dictionary<string, string>(),
            MicrophoneEnabled = false,
            MicrophoneDevice = "default",
            RecordControllerInput = true,  // Enabled by default
            RecordKeyboardMouseInput = true
        };
    }

    /// <summary>
    /// The recordings path is read when this method runs, not cached, so a changed AppPaths root
    /// shows up in later calls.
    /// </summary>
    private StorageSettings GetDefaultStorageSettings()
    {
        // Use dynamic path from AppPaths - ensures consistency on relocated installations
        var recordingsPath = AppPaths.DefaultRecordingsRoot;

        // The braces in FileNamingPattern are stored as literal placeholder text; nothing in this
        // method expands them.
        return new StorageSettings
        {
            RecordingsPath = recordingsPath,
            AutoOrganize = true,
            AutoDelete = true,
            DeleteAfterSync = false,
            CloudStorageEnabled = true,
            MaxStorageGB = 25, // Default 25GB
            LowSpaceWarningGB = 5,
            FileNamingPattern = "{game}_{mode}_{date}_{time}"
        };
    }

    /// <summary>
    /// The three game entries start out identical. CallOfDuty holds the instance built above, while
    /// CodBo6 and CodBo7 each receive the result of its Clone call.
    /// </summary>
    private GameSettings GetDefaultGameSettings()
    {
        var callOfDutySettings = new CallOfDutySettings
        {
            Enabled = true,
            Modes = new GameModes
            {
                Ranked = true,
                Public = true,
                Private = true,
                Cdl = true
            }
        };

        return new GameSettings
        {
            CallOfDuty = callOfDutySettings,
            CodBo6 = callOfDutySettings.Clone(),
            CodBo7 = callOfDutySettings.Clone()
        };
    }

    private AppearanceSettings GetDefaultAppearanceSettings()
    {
        return new AppearanceSettings
        {
            Theme = "dark"
        };
    }

    /// <summary>
    /// Only game detection, failed recordings, storage warnings and update notices are enabled.
    /// Notification sound stays off.
    /// </summary>
    private NotificationSettings GetDefaultNotificationSettings()
    {
        return new NotificationSettings
        {
            SystemNotifications = true,
            SoundEnabled = false,
            Events = new NotificationEvents
            {
                GameDetected = true,
                RecordingMatchStarted = false,
                RecordingMatchStopped = false,
                RecordingMatchFailed = true,
                AnalysisComplete = false,
                StorageWarning = true,
                UpdateAvailable = true
            }
        };
    }

    private NetworkSettings GetDefaultNetworkSettings()
    {
        return new NetworkSettings
        {
            SyncEnabled = true,
            SyncFrequency = "realtime", // OBS-style: sync clips immediately after recording stops
            SyncOnStartup = true
        };
    }

    /// <summary>
    /// Empty strings rather than null leave the account fields set but blank until the user fills
    /// them.
    /// </summary>
    private AccountSettings GetDefaultAccountSettings()
    {
        return new AccountSettings
        {
            DisplayName = string.Empty,
            Avatar = string.Empty
        };
    }
}
