/*
 * Builds per-user configuration snapshots by combining stored user settings, entitlement caps and
 * a clamping step. It caches the latest snapshot for the signed-in user and republishes fresh
 * snapshots when settings or entitlements change. The recording, input, audio and storage getters
 * each fetch the snapshot, deserialize its raw user-settings JSON back into typed settings, and
 * derive a narrower config. Change events clear the cache and schedule a debounced recompute on
 * the thread pool, which writes the result into a bounded channel; WatchAsync yields one initial
 * snapshot and then drains that channel. Recomputes are serialized by a semaphore, and Dispose
 * detaches both event sources and completes the channel.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Settings.Application;

/// <summary>
/// Holds a bus subscription, an event handler and a semaphore, so Dispose must run to detach the
/// handlers and end the watchers.
/// </summary>
public sealed class ConfigFacade : IConfigFacade, IDisposable
{
    private readonly ILogger<ConfigFacade> _logger;
    private readonly VelveNo.WindowsApp.Core.Shared.Application.IUserContext _userContext;
    private readonly ISettingsStore _settingsStore;
    private readonly IEntitlementsProvider _entitlementsProvider;
    private readonly IEffectiveSettingsProvider _effectiveSettingsProvider;
    private readonly VelveNo.WindowsApp.Core.Shared.Application.IEventBus _eventBus;
    private readonly VelveNo.WindowsApp.Core.Shared.Application.Time.IClock _clock;
    private readonly VelveNo.WindowsApp.Core.Host.Gates.IGatePolicy? _gatePolicy;
    private readonly RecordingsFolderResolver? _recordingsFolder;
    
    /// <summary>
    /// Valid only while _cachedUserId matches the current user ID; the change handlers null it so
    /// that the next RecomputeAsync rebuilds it.
    /// </summary>
    private ConfigSnapshot? _cached;
    private string? _cachedUserId;
    
    // Change stream
    private readonly Channel<ConfigSnapshot> _changeChannel;
    /// <summary>
    /// Handle from the event bus, disposed in Dispose to stop SettingChanged callbacks.
    /// </summary>
    private readonly IDisposable? _settingsChangeSub;
    /// <summary>
    /// Replaced on every scheduled recompute; cancelling the previous one aborts its pending delay,
    /// so a burst of changes yields one recompute.
    /// </summary>
    private CancellationTokenSource? _debounceCts;
    private readonly SemaphoreSlim _recomputeLock = new(1, 1); // Serialize recomputes to prevent thundering herd
    /// <summary>
    /// A change arriving within 100 ms of the previous one restarts the wait; e.g. events at 0, 50
    /// and 120 ms give a single recompute at about 220 ms.
    /// </summary>
    private readonly TimeSpan _debounceDelay = TimeSpan.FromMilliseconds(100);

    public ConfigFacade(
        ILogger<ConfigFacade> logger,
        VelveNo.WindowsApp.Core.Shared.Application.IUserContext userContext,
        ISettingsStore settingsStore,
        IEntitlementsProvider entitlementsProvider,
        IEffectiveSettingsProvider effectiveSettingsProvider,
        VelveNo.WindowsApp.Core.Shared.Application.IEventBus eventBus,
        VelveNo.WindowsApp.Core.Shared.Application.Time.IClock clock,
        VelveNo.WindowsApp.Core.Host.Gates.IGatePolicy? gatePolicy = null,
        RecordingsFolderResolver? recordingsFolder = null)
    {
        _logger = logger;
        _userContext = userContext;
        _settingsStore = settingsStore;
        _entitlementsProvider = entitlementsProvider;
        _effectiveSettingsProvider = effectiveSettingsProvider;
        _eventBus = eventBus;
        _clock = clock;
        _gatePolicy = gatePolicy;
        _recordingsFolder = recordingsFolder;

        // Capacity 32 with DropOldest means a slow watcher loses the oldest snapshots instead of
        // blocking the writer; several WatchAsync enumerators read this one channel, so each
        // snapshot reaches only one of them.
        _changeChannel = Channel.CreateBounded<ConfigSnapshot>(new BoundedChannelOptions(32)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = true
        });

        // Subscribe to settings changes
        _settingsChangeSub = _eventBus.Subscribe<VelveNo.WindowsApp.Core.Features.Settings.Domain.Events.SettingChanged>((evt, ct) =>
        {
            // Returns at once; the real work runs later on the thread pool after the debounce
            // delay.
            OnSettingsChanged();
            return Task.CompletedTask;
        });

        // Listen to entitlements updates
        _entitlementsProvider.Updated += OnEntitlementsUpdated;
    }

    /// <summary>
    /// Each call takes the semaphore in RecomputeAsync, which returns the cached snapshot when it
    /// still belongs to the current user.
    /// </summary>
    public async Task<ConfigSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        // Call RecomputeAsync which will check cache and user changes
        // If user changed, cache will be invalidated in RecomputeAsync
        return await RecomputeAsync(cancellationToken);
    }

    public async Task<EffectiveRecordingConfigResult> GetRecordingConfigAsync(CancellationToken cancellationToken = default)
    {
        // If no user is signed in, return empty result with a clear error message
        if (string.IsNullOrEmpty(_userContext.UserId))
        {
            _logger.LogWarning("GetRecordingConfigAsync called without authenticated user");
            var _ = ConfigSnapshot.Empty;
            // Built without touching the store or caps: a default config, start disallowed and no
            // clamped fields.
            return new EffectiveRecordingConfigResult(
                new EffectiveRecordingConfig(),
                false,
                "Sign in to record.",
                []);
        }

        var snapshot = await GetSnapshotAsync(cancellationToken);
        // These are the raw, unclamped user settings from the snapshot; a JSON null yields default
        // settings.
        var settings = JsonSerializer.Deserialize<VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings>(
                           snapshot.UserSettingsJson,
                           JsonDefaults.Options)
                       ?? new VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings();

        var recording = settings.Recording ?? new RecordingSettings();
        // Recording values are clamped against the snapshot's caps here, and the second item is
        // passed through as the result's clamped-field list.
        var (effective, clampedFields) = _effectiveSettingsProvider.ComputeRecording(recording, snapshot.Caps);

        // Invalid entitlements are only logged; the config returned is the clamped one
        var now = _clock.UtcNow;
        // Only logged: the result is still built from the snapshot's caps.
        if (!_entitlementsProvider.IsValidForStart(now))
        {
            // Log that we're using fallback caps due to invalid entitlements
            _logger.LogInformation("Recording config with fallback caps - entitlements not verified fresh");
        }

        // Starts true and only the optional gate policy can turn it false; without a gate policy,
        // start is allowed with no reason.
        var canStart = true;
        string? blockingReason = null;
        
        // Check the gate policy, if any
        if (canStart && _gatePolicy != null && !_gatePolicy.CanStartRecording(now, out var gateReason))
        {
            canStart = false;
            blockingReason = gateReason;
        }

        return new EffectiveRecordingConfigResult(effective, canStart, blockingReason, clampedFields);
    }

    public async Task<EffectiveInputConfig> GetInputConfigAsync(CancellationToken cancellationToken = default)
    {
        // Input values pass straight through with no caps, so the clamped-field list here is
        // always empty.
        var snapshot = await GetSnapshotAsync(cancellationToken);
        var settings = JsonSerializer.Deserialize<VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings>(
                           snapshot.UserSettingsJson,
                           JsonDefaults.Options)
                       ?? new VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings();

        var recording = settings.Recording ?? new RecordingSettings();
        var clampedFields = new List<string>();

        // No caps for input currently, but track clamped fields if any
        var recordController = recording.RecordControllerInput;
        var recordKeyboardMouse = recording.RecordKeyboardMouseInput;
        return new EffectiveInputConfig(recordKeyboardMouse, recordKeyboardMouse, recordController, clampedFields.ToArray());
    }

    public async Task<EffectiveAudioConfig> GetAudioConfigAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await GetSnapshotAsync(cancellationToken);
        var settings = JsonSerializer.Deserialize<VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings>(
                           snapshot.UserSettingsJson,
                           JsonDefaults.Options)
                       ?? new VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings();

        var recording = settings.Recording ?? new RecordingSettings();
        var clampedFields = new List<string>();

        // The microphone is included only when the user enabled it and the caps allow it; e.g.
        // enabled=true with AllowMic=false gives includeMic=false and reports the field as
        // clamped.
        var includeMic = recording.MicrophoneEnabled && snapshot.Caps.AllowMic;
        if (recording.MicrophoneEnabled && !snapshot.Caps.AllowMic)
        {
            clampedFields.Add("recording.microphoneEnabled");
        }

        var bitrate = 20000;

        return new EffectiveAudioConfig(includeMic, recording.RecordAudio, bitrate, clampedFields.ToArray());
    }

    public async Task<EffectiveStorageConfig> GetStorageConfigAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await GetSnapshotAsync(cancellationToken);
        var settings = JsonSerializer.Deserialize<VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings>(
                           snapshot.UserSettingsJson,
                           JsonDefaults.Options)
                       ?? new VelveNo.WindowsApp.Core.Features.Settings.Domain.Models.VelveNoAppSettings();

        var storage = settings.Storage ?? new StorageSettings();
        var clampedFields = new List<string>();

        // Converts gigabytes to megabytes by a factor of 1024; e.g. 50 gives 51200.
        var maxMB = storage.MaxStorageGB * 1024;
        var autoOrganize = storage.AutoOrganize;
        var fileNamingPattern = storage.FileNamingPattern;

        // Resolve destination folder: the configured path, else the default recordings root.
        var recordingsPath = System.Environment.ExpandEnvironmentVariables(storage.RecordingsPath);
        // Expansion runs first, so an empty or whitespace-only result falls back to the default
        // root.
        if (string.IsNullOrWhiteSpace(recordingsPath))
        {
            recordingsPath = VelveNo.WindowsApp.Core.Shared.AppPaths.DefaultRecordingsRoot;
        }

        // Keep the path off a bare drive root.
        recordingsPath = RecordingsFolderResolver.OffDriveRoot(recordingsPath);

        string? resolutionNote = null;
        // The resolver is optional; without one, the OffDriveRoot path is used as is and the note
        // stays null.
        if (_recordingsFolder is not null)
        {
            (recordingsPath, resolutionNote) = _recordingsFolder.Resolve(recordingsPath);
        }

        return new EffectiveStorageConfig(
            recordingsPath,
            maxMB,
            30,
            autoOrganize,
            fileNamingPattern,
            clampedFields.ToArray(),
            storage.LowSpaceWarningGB,
            resolutionNote);
    }

    /// <summary>
    /// The first item comes from the cache or a recompute, later items only from debounced
    /// recomputes. Snapshots buffered before this enumerator started may still be yielded, and the
    /// loop ends when Dispose completes the channel or the token is cancelled.
    /// </summary>
    public async IAsyncEnumerable<ConfigSnapshot> WatchAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Emit initial snapshot
        yield return await GetSnapshotAsync(cancellationToken);

        // Then emit updates as they come
        await foreach (var snapshot in _changeChannel.Reader.ReadAllAsync(cancellationToken))
        {
            yield return snapshot;
        }
    }

    /// <summary>
    /// A cache hit needs a non-null snapshot for the same user ID; otherwise it reloads settings,
    /// fetches caps, clamps the settings and caches the result.
    /// </summary>
    private async Task<ConfigSnapshot> RecomputeAsync(CancellationToken cancellationToken)
    {
        // Serialize recomputes to prevent thundering herd from concurrent calls
        await _recomputeLock.WaitAsync(cancellationToken);
        try
        {
            // Check cache validity first (same user + cache exists)
            var userId = _userContext.UserId;
            // E.g. with user A cached, a call for A returns the cache; a call for B logs the
            // change and rebuilds.
            if (_cached != null && _cachedUserId == userId)
            {
                return _cached; // Use existing cache
            }

            // Cache invalid - user changed or no cache exists
            if (_cachedUserId != userId)
            {
                _logger.LogInformation("User changed from {OldUserId} to {NewUserId}, invalidating cache", _cachedUserId, userId);
                _cached = null; // Explicitly invalidate on user change
            }

            // If no user is signed in, emit Empty snapshot with NoCaps
            if (string.IsNullOrEmpty(userId))
            {
                _logger.LogWarning("No user ID available, returning empty snapshot");
                // Empty is not cached, so every signed-out call reaches this point again.
                return ConfigSnapshot.Empty;
            }

            // Get raw user settings
            var userSettings = await _settingsStore.GetAllAsync(userId, cancellationToken);
            // The raw settings are kept as JSON in the snapshot; the getters deserialize this same
            // text.
            var userSettingsJson = JsonSerializer.Serialize(userSettings, JsonDefaults.Options);

            // Get current entitlements
            var caps = await _entitlementsProvider.GetCurrentCapsAsync(userId);

            // Apply effective settings (clamping)
            var (effectiveSettings, clampedFields) = _effectiveSettingsProvider.Compute(userSettings, caps);
            var effectiveSettingsJson = JsonSerializer.Serialize(effectiveSettings, JsonDefaults.Options);

            // Get expiration from entitlements
            var expiresAt = _entitlementsProvider.ExpiresAt;

            // Removes duplicate names produced by the clamp step; e.g. [a, b, a] becomes [a, b],
            // and that count is what gets logged.
            var clampedFieldsArray = clampedFields.Distinct().ToArray();
            
            var snapshot = new ConfigSnapshot(
                userSettingsJson,
                effectiveSettingsJson,
                caps,
                clampedFieldsArray,
                expiresAt);

            // Cache this snapshot with user ID
            _cached = snapshot;
            // Stored with the snapshot so the next call can tell whether the user has changed.
            _cachedUserId = userId;
            _logger.LogDebug("Recomputed config snapshot for user {UserId}, {ClampedCount} fields clamped", userId, clampedFieldsArray.Length);

            return snapshot;
        }
        finally
        {
            // Released in finally so that a throwing store or caps call does not leave the
            // semaphore held, which would block every later recompute.
            _recomputeLock.Release();
        }
    }

    private void OnSettingsChanged()
    {
        _logger.LogDebug("Settings changed, scheduling recompute");
        // Invalidate cache immediately, then recompute async
        _cached = null;
        ScheduleRecompute();
    }

    private void OnEntitlementsUpdated(VelveNo.Policies.EntitlementCaps caps)
    {
        _logger.LogDebug("Entitlements updated, scheduling recompute");
        // Takes the same path as a settings change; the caps argument goes unused because the
        // recompute reads current caps from the provider.
        _cached = null;
        ScheduleRecompute();
    }

    private void ScheduleRecompute()
    {
        // Cancel previous debounce timer
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        _debounceCts = new CancellationTokenSource();

        // Captured in a local so this task keeps its own token after a later call replaces
        // _debounceCts.
        var cts = _debounceCts;
        _ = Task.Run(async () =>
        {
            try
            {
                // A newer change cancels this delay, and the task ends through the
                // OperationCanceledException branch without recomputing.
                await Task.Delay(_debounceDelay, cts.Token);

                // Invalidate cache and recompute
                _cached = null;
                // The same token lets a later change abort a recompute that is still waiting on
                // the semaphore.
                var snapshot = await RecomputeAsync(cts.Token);

                // Publish to change stream
                _changeChannel.Writer.TryWrite(snapshot);
                _logger.LogDebug("Published updated config snapshot to change channel");
            }
            catch (OperationCanceledException)
            {
                // Expected when debounce timer is cancelled
            }
            catch (Exception ex)
            {
                // Only logged: watchers get no snapshot for this change, and the cache stays empty
                // until the next read rebuilds it.
                _logger.LogError(ex, "Failed to recompute and publish config snapshot");
            }
        });
    }

    public void Dispose()
    {
        // Both event sources are detached first so that the handlers stop scheduling new
        // recomputes.
        _entitlementsProvider.Updated -= OnEntitlementsUpdated;
        _settingsChangeSub?.Dispose();
        _debounceCts?.Cancel();
        _debounceCts?.Dispose();
        // Completing the writer ends every WatchAsync loop once its buffered snapshots are read.
        _changeChannel.Writer.TryComplete();
        _recomputeLock.Dispose();
    }
}
