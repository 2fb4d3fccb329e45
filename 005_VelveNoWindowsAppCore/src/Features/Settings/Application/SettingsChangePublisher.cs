using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Publishes settings change events to the event bus when user settings are updated.
/// This enables loose coupling between the settings feature and recording plumbing.
/// </summary>
public sealed class SettingsChangePublisher
{
    private readonly IEventBus _eventBus;
    private readonly ILogger<SettingsChangePublisher> _logger;

    public SettingsChangePublisher(IEventBus eventBus, ILogger<SettingsChangePublisher> logger)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Publishes a settings change event.
    /// </summary>
    /// <param name="category">Setting category (e.g., "recording", "general").</param>
    /// <param name="key">Setting key.</param>
    /// <param name="oldValueJson">Old value as JSON string.</param>
    /// <param name="newValueJson">New value as JSON string.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task PublishSettingChangedAsync(
        string category,
        string key,
        string oldValueJson,
        string newValueJson,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Publish failures are logged and swallowed, so the caller goes on after the store
            // write.
            var settingChangedEvent = new SettingChanged(category, key, oldValueJson, newValueJson);
            await _eventBus.PublishAsync(settingChangedEvent, cancellationToken).ConfigureAwait(false);
            
            _logger.LogDebug("Published SettingChanged event for {Category}.{Key}", category, key);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish SettingChanged event for {Category}.{Key}", category, key);
            // Don't rethrow - settings should still be saved even if event publishing fails
        }
    }

    /// <summary>
    /// Publishes a recording settings change event.
    /// </summary>
    /// <param name="oldSettings">Old recording settings.</param>
    /// <param name="newSettings">New recording settings.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task PublishRecordingSettingsChangedAsync(
        RecordingSettings oldSettings,
        RecordingSettings newSettings,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var recordingSettingsChangedEvent = new RecordingSettingsChanged(oldSettings, newSettings);
            await _eventBus.PublishAsync(recordingSettingsChangedEvent, cancellationToken).ConfigureAwait(false);
            
            // Null sections are logged as false rather than throwing.
            _logger.LogInformation("Published RecordingSettingsChanged event - AutoRecord: {OldAutoRecord} -> {NewAutoRecord}", 
                oldSettings?.AutoRecord ?? false, newSettings?.AutoRecord ?? false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to publish RecordingSettingsChanged event");
            // Don't rethrow - settings should still be saved even if event publishing fails
        }
    }

    /// <summary>
    /// Convenience method that determines if the setting change affects recording and publishes appropriate events.
    /// </summary>
    /// <param name="category">Setting category.</param>
    /// <param name="key">Setting key.</param>
    /// <param name="oldValueJson">Old value as JSON string.</param>
    /// <param name="newValueJson">New value as JSON string.</param>
    /// <param name="oldFullSettings">Full old settings for recording-specific events.</param>
    /// <param name="newFullSettings">Full new settings for recording-specific events.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task HandleSettingUpdateAsync(
        string category,
        string key,
        string oldValueJson,
        string newValueJson,
        VelveNoAppSettings oldFullSettings,
        VelveNoAppSettings newFullSettings,
        CancellationToken cancellationToken = default)
    {
        // Always publish the generic setting changed event
        await PublishSettingChangedAsync(category, key, oldValueJson, newValueJson, cancellationToken).ConfigureAwait(false);

        // If this is a recording setting, also publish recording-specific event
        if (category == "recording" && oldFullSettings != null && newFullSettings != null)
        {
            // Runs after the generic event, and for every recording key, so each changed recording
            // setting publishes two events.
            await PublishRecordingSettingsChangedAsync(
                oldFullSettings.Recording, 
                newFullSettings.Recording, 
                cancellationToken).ConfigureAwait(false);
        }
    }
}
