using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using VelveNo.WindowsApp.Core.Features.Recording.Application.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Orchestrates simultaneous capture of multiple audio sources as separate tracks.
/// Captures Game Audio, Microphone, and VoiceChat in parallel, each with its own capture,
/// all writing into the shared encoder sidecar host.
/// </summary>
public sealed class MultiTrackAudioCapture : IAudioCapture, IAsyncDisposable
{
    private readonly ILogger<MultiTrackAudioCapture> _logger;
    private readonly IAudioDeviceManager _deviceManager;
    private readonly IClock _clock; // Recording's own clock — never VelveNo's live SessionClock
    private readonly IEventBus _eventBus;

    private SingleTrackCapture? _gameAudioCapture;
    private SingleTrackCapture? _microphoneCapture;
    private SingleTrackCapture? _voiceChatCapture;

    private IRecordingSidecarHost? _encoder;
    private CancellationTokenSource? _captureCts;
    private long _startTime100ns;      // Monotonic — offset math
    private long _startTimeUtcTicks;   // Wall-clock start time
    private long _startQpc;
    // Shown to the user via RuntimeAudioWarningEvent.
    internal const string MicNotRecordingWarning = "Mic not recording. Check your microphone in Settings.";
    internal const string VoiceChatNotRecordingWarning = "Voice chat not recording. Check the voice device in Settings.";

    public MultiTrackAudioCapture(
        ILogger<MultiTrackAudioCapture> logger,
        IAudioDeviceManager deviceManager,
        IClock clock,
        IEventBus eventBus)
    {
        _logger = logger;
        _deviceManager = deviceManager;
        _clock = clock;
        _eventBus = eventBus;
    }

    /// <summary>
    /// Start capturing audio from all enabled tracks in the given options.
    /// </summary>
    /// <param name="encoder">Encoder sidecar host (receives all track writes)</param>
    /// <param name="options">Recording options with enabled tracks and device IDs</param>
    /// <param name="ct">Cancellation token</param>
    public async Task StartAsync(IRecordingSidecarHost encoder, EffectiveRecordingOptions options, CancellationToken ct)
    {
        _logger.LogInformation("[multitrack] Starting multi-track audio capture");

        _encoder = encoder;
        // Linked to the caller's token so either the caller or StopAsync can cancel every capture
        // loop through one token.
        _captureCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // Record start time for all tracks (same time for sync). Two representations: the recording's own
        // monotonic clock (100ns) for offset math, and DateTime.UtcNow as the wall-clock anchor.
        _startTime100ns = _clock.MonotonicTimestamp100ns;
        _startTimeUtcTicks = DateTime.UtcNow.Ticks;
        _startQpc = SystemQpcClock.Instance.Now;
        _logger.LogInformation("[multitrack] Audio capture start time: UTC ticks={UtcTicks}, monotonic={Monotonic}ns",
            _startTimeUtcTicks, _startTime100ns * 100L);

        var startTasks = new List<Task>();

        try
        {
            // Game audio is captured via process-scoped loopback when a game process is known and supported.
            // Otherwise, if allowed, it falls back to render-endpoint loopback and records every output sound
            // that reaches that device.
            if (options.Speakers)
            {
                // Game
                var deviceId = string.IsNullOrWhiteSpace(options.AudioDeviceId) ? "default" : options.AudioDeviceId;
                MMDevice? gameDevice = null;
                int? gameProcessId = null;
                // Process-scoped loopback needs both a positive PID and OS support; a PID of 0 or
                // below, or an unsupported OS, moves on to the endpoint path, and only if
                // AllowEndpointGameAudio permits it.
                if (options.GameProcessId is { } pid && pid > 0 && ProcessLoopbackCapture.IsSupportedOnThisOs())
                {
                    gameProcessId = options.GameProcessId;
                    _logger.LogInformation("[multitrack.game] Process-scoped loopback on PID {Pid} (endpoint '{DeviceId}' not used)",
                        pid, deviceId);
                }
                else if (options.AllowEndpointGameAudio)
                {
                    if (deviceId == "default")
                    {
                        gameDevice = await _deviceManager.GetDefaultRenderDeviceAsync(ct);
                    }
                    else
                    {
                        gameDevice = await _deviceManager.GetDeviceByIdAsync(deviceId, ct);
                    }

                    if (gameDevice != null)
                    {
                        _logger.LogWarning(
                            "[multitrack.game] Endpoint capture (no process loopback on this Windows): {Name} ({Id}) - all audio on this output will be recorded",
                            gameDevice.FriendlyName, gameDevice.ID);
                    }
                }

                _gameAudioCapture = new SingleTrackCapture(
                    _logger, _clock, trackName: "game",
                    volumeLevel: options.GameAudioLevel,
                    processId: gameProcessId,
                    deviceTimeline: gameDevice != null);

                // With neither a process ID nor an endpoint device, the game track is still
                // created and started so the track exists; the user is told it will carry no game
                // sound.
                if (gameProcessId is null && gameDevice is null)
                {
                    // The message reflects which path was tried: with endpoint fallback allowed
                    // the device lookup failed, otherwise no game process was available.
                    var warnMode = options.AllowEndpointGameAudio ? "No audio device found - recording will have no game audio"
                        : "Game process not identified - recording will have no game audio";
                    _logger.LogWarning("[multitrack.game] {Detail}", warnMode);
                    await _eventBus.PublishAsync(new RuntimeAudioWarningEvent(
                        TrackName: "game",
                        ConfiguredDeviceId: deviceId,
                        WarningReason: "VelveNo couldn't find the game's audio, so this recording has no game sound.",
                        At: DateTimeOffset.UtcNow), ct);
                }

                // Only the game track reports written byte counts to the encoder; mic and voice
                // chat pass null for that callback.
                startTasks.Add(_gameAudioCapture.StartAsync(gameDevice, _startTime100ns,
                    n => encoder.OnGameAudioBytesWritten(n), _captureCts.Token, encoder,
                    _startTimeUtcTicks, _startQpc));
            }

            // Microphone
            if (options.Mic)
            {
                var deviceId = string.IsNullOrWhiteSpace(options.MicrophoneDeviceId) ? "default" : options.MicrophoneDeviceId;
                MMDevice? micDevice;

                if (deviceId == "default")
                {
                    micDevice = await _deviceManager.GetDefaultCaptureDeviceAsync(ct);
                }
                else
                {
                    micDevice = await _deviceManager.GetDeviceByIdAsync(deviceId, ct);
                }

                _microphoneCapture = new SingleTrackCapture(_logger, _clock, trackName: "microphone",
                    volumeLevel: options.MicLevel, deviceTimeline: true);

                if (micDevice != null)
                {
                    _logger.LogInformation("[multitrack.mic] Using device: {Name} ({Id})",
                        micDevice.FriendlyName, micDevice.ID);
                }
                else
                {
                    _logger.LogWarning("[multitrack.mic] No microphone device found, will write silence only");
                    // Surface to user via toast - recording will have silent mic track
                    await _eventBus.PublishAsync(new RuntimeAudioWarningEvent(
                        TrackName: "microphone",
                        ConfiguredDeviceId: deviceId,
                        WarningReason: "No microphone found, so this recording has no mic audio. Check your mic in Recording settings.",
                        At: DateTimeOffset.UtcNow), ct);
                }

                // A null device is still started, so the mic track is written as silence rather
                // than left out.
                startTasks.Add(_microphoneCapture.StartAsync(micDevice, _startTime100ns, null,
                    _captureCts.Token, encoder, _startTimeUtcTicks, _startQpc));
            }

            // VoiceChat
            if (!string.IsNullOrWhiteSpace(options.VoiceChatDeviceId))
            {
                MMDevice? voiceDevice = await _deviceManager.GetDeviceByIdAsync(options.VoiceChatDeviceId, ct);

                _voiceChatCapture = new SingleTrackCapture(_logger, _clock, trackName: "voicechat",
                    volumeLevel: options.VoiceChatLevel, deviceTimeline: true);

                if (voiceDevice != null)
                {
                    _logger.LogInformation("[multitrack.voice] Using device: {Name} ({Id})",
                        voiceDevice.FriendlyName, voiceDevice.ID);
                }
                else
                {
                    _logger.LogWarning("[multitrack.voice] Voice chat device not found, will write silence only");
                    // Surface to user via toast - recording will have silent voice chat track
                    await _eventBus.PublishAsync(new RuntimeAudioWarningEvent(
                        TrackName: "voicechat",
                        ConfiguredDeviceId: options.VoiceChatDeviceId,
                        WarningReason: "No voice chat device found, so this recording has no voice chat. Check the device in Recording settings.",
                        At: DateTimeOffset.UtcNow), ct);
                }

                // As with the mic, a missing voice chat device still starts the track so it is
                // written as silence.
                startTasks.Add(_voiceChatCapture.StartAsync(voiceDevice, _startTime100ns, null,
                    _captureCts.Token, encoder, _startTimeUtcTicks, _startQpc));
            }

            // Wait for all track captures to initialize
            // This ensures all tracks are ready before recording truly begins
            if (startTasks.Count > 0)
            {
                _logger.LogDebug("[multitrack] Waiting for {Count} track(s) to initialize...", startTasks.Count);
                await Task.WhenAll(startTasks);
                _logger.LogInformation("[multitrack] All {Count} track(s) fully initialized and ready", startTasks.Count);
            }

            // Surface any start failure recorded by a track (see SingleTrackCapture.StartFailure).
            // Must run AFTER WhenAll so that the tracks have finished starting.
            if (_gameAudioCapture?.StartFailure is { } gameStartFailure)
            {
                _logger.LogWarning(gameStartFailure, "[multitrack.game] Game audio isolation could not be started ({Type}); recording will have no game audio",
                    gameStartFailure.GetType().Name);
                // The device field carries the game PID, or "none" when there is none, because the
                // game track may not use an endpoint device.
                await _eventBus.PublishAsync(new RuntimeAudioWarningEvent(
                    TrackName: "game",
                    ConfiguredDeviceId: options.GameProcessId?.ToString() ?? "none",
                    WarningReason: "VelveNo couldn't find the game's audio, so this recording has no game sound.",
                    At: DateTimeOffset.UtcNow), ct);
            }
            // The device ID falls back to "default" under the same rule used when the mic device
            // was chosen, so the warning names the device that was tried.
            if (DeviceStartFailureWarning("microphone", _microphoneCapture, string.IsNullOrWhiteSpace(options.MicrophoneDeviceId) ? "default" : options.MicrophoneDeviceId) is { } micStartWarning)
            {
                await _eventBus.PublishAsync(micStartWarning, ct);
            }
            if (DeviceStartFailureWarning("voicechat", _voiceChatCapture, options.VoiceChatDeviceId ?? "none") is { } voiceStartWarning)
            {
                await _eventBus.PublishAsync(voiceStartWarning, ct);
            }

            _logger.LogInformation("[multitrack] Multi-track capture started successfully (game={GameMode})",
                _gameAudioCapture?.CaptureMode.ToString() ?? "off");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[multitrack] Failed to start multi-track capture");
            // Rethrown after logging; tracks already created stay in their fields, so StopAsync or
            // Dispose is still needed to release them.
            throw;
        }
    }

    /// <summary>
    /// Stop all audio captures and wait for them to drain.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        var tracksToStop = new List<SingleTrackCapture>(3);

        // Detach all fields immediately so new callbacks/states don't race with Stop
        var gameCapture = Interlocked.Exchange(ref _gameAudioCapture, null);
        if (gameCapture != null) tracksToStop.Add(gameCapture);

        var micCapture = Interlocked.Exchange(ref _microphoneCapture, null);
        if (micCapture != null) tracksToStop.Add(micCapture);

        var voiceCapture = Interlocked.Exchange(ref _voiceChatCapture, null);
        if (voiceCapture != null) tracksToStop.Add(voiceCapture);

        var captureCts = Interlocked.Exchange(ref _captureCts, null);

        // A repeated Stop, or a Stop before any Start, finds every field already null and returns
        // without logging a duration against a stale start time.
        if (tracksToStop.Count == 0 && captureCts == null)
        {
            _logger.LogDebug("[multitrack] Stop requested with no tracks running; nothing to stop");
            return;
        }

        var endTime = DateTime.UtcNow;
        // Duration is the active recording span, so measure it on the recording's own monotonic clock.
        var capturedSpan100ns = _clock.MonotonicTimestamp100ns - _startTime100ns;
        _logger.LogInformation(
            "[multitrack] Stopping multi-track audio capture - Stop time: {Time}, Duration: {Duration:F2}s",
            endTime.ToString("HH:mm:ss.fff"),
            capturedSpan100ns / 10_000_000.0); // 100ns ticks → seconds

        // Cancel capture loops
        captureCts?.Cancel();

        // Stop all detached tracks in parallel — each track is fully independent
        var allStopped = Task.WhenAll(tracksToStop.Select(track => StopAndDisposeTrackAsync(track, ct)));

        try
        {
            // Wait for all tracks to drain (prevents premature encoder termination)
            // with 5-second safety timeout to handle edge cases
            await allStopped.WaitAsync(TimeSpan.FromSeconds(5), ct);
            _logger.LogInformation("[multitrack] All tracks stopped successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[multitrack] Error stopping multi-track capture");
        }
        finally
        {
            // Dispose the token source only after all tracks finish to prevent ObjectDisposedException in tracks still using it.
            // await returns first on timeout/cancellation — only dispose here if all tracks completed to avoid disposing a token source mid-use.
            if (captureCts != null)
            {
                // The 5-second wait can end by timeout or cancellation while tracks are still
                // stopping and reading the token, so the source is disposed now only if every stop
                // finished; otherwise disposal is deferred to when they do.
                if (allStopped.IsCompleted)
                {
                    captureCts.Dispose();
                }
                else
                {
                    // ExecuteSynchronously with CancellationToken.None makes the deferred disposal
                    // run whenever the stops finish, even after this method has returned or the
                    // caller's token was cancelled.
                    _ = allStopped.ContinueWith(static (_, state) =>
                        ((CancellationTokenSource)state!).Dispose(),
                        captureCts,
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                }
            }
        }
    }

    /// <summary>
    /// Stop and dispose a track without propagating exceptions — all errors are logged internally.
    /// Used by Task.WhenAll so one track failing doesn't abort the others.
    /// </summary>
    private async Task StopAndDisposeTrackAsync(SingleTrackCapture track, CancellationToken ct)
    {
        try
        {
            await track.StopAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[multitrack] Error stopping a track");
        }
        finally
        {
            // Disposed in finally so a track whose stop threw still releases its resources.
            track.Dispose();
        }
    }

    /// <summary>
    /// Legacy StartAsync signature for backward compatibility.
    /// Not used for multi-track (which requires EffectiveRecordingOptions).
    /// </summary>
    public Task StartAsync(ISessionClock clock, CancellationToken ct)
    {
        // This overload cannot supply the options and encoder that multi-track capture needs, so
        // it always throws.
        throw new NotSupportedException("MultiTrackAudioCapture does not support legacy StartAsync");
    }

    public Task StopAsync()
    {
        return StopAsync(CancellationToken.None);
    }

    public void Dispose()
    {
        // The token source is cancelled before the tracks are disposed and is itself disposed
        // last, so no track is still reading it by the time it is disposed.
        var cts = Interlocked.Exchange(ref _captureCts, null);
        cts?.Cancel();

        Interlocked.Exchange(ref _gameAudioCapture, null)?.Dispose();
        Interlocked.Exchange(ref _microphoneCapture, null)?.Dispose();
        Interlocked.Exchange(ref _voiceChatCapture, null)?.Dispose();

        if (cts != null)
        {
            cts.Dispose();
        }
    }

    public ValueTask DisposeAsync()
    {
        // All disposal here is synchronous, so the async form just runs Dispose and completes at
        // once.
        Dispose();
        return ValueTask.CompletedTask;
    }

    // Builds the user warning for a track whose start failed (see SingleTrackCapture.StartFailure),
    // telling the user their mic/voice chat isn't being captured.
    internal static RuntimeAudioWarningEvent? DeviceStartFailureWarning(string trackName, SingleTrackCapture? track, string? configuredDeviceId)
    {
        // Returns null when the track was never created or started without a failure, so callers
        // publish only real failures.
        if (track?.StartFailure == null) return null;

        return new RuntimeAudioWarningEvent(
            TrackName: trackName,
            ConfiguredDeviceId: configuredDeviceId,
            WarningReason: trackName == "microphone" ? MicNotRecordingWarning : VoiceChatNotRecordingWarning,
            At: DateTimeOffset.UtcNow);
    }
}
