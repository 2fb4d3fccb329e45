using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application.Policies;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Application.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System.Collections.Concurrent;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Orchestrates video, the two audio sources, and optional
/// controller input into a single recording artifact.
///
/// State model:
///   - key: SessionId, one active recording per session
///     value: ActiveRecording
///   - second map RecordingId : ActiveRecording for status queries by
///     id only, such as TUI and explicit Stop(recordingId)
/// </summary>
public sealed class RecordingOrchestrator : IRecordingOrchestrator, IAsyncDisposable
{
    /// <summary>
    /// How long a recording start waits for encoder probes to finish before
    /// committing to whatever encoder has been proven so far.
    /// </summary>
    internal static readonly TimeSpan EncoderProbeWait = TimeSpan.FromSeconds(5);

    private readonly ILogger<RecordingOrchestrator> _logger;
    private readonly IRecordingRuntimeFactory _runtimeFactory;
    private readonly IGameSessionQuery _gameSessionQuery;
    private readonly IConfigFacade _configFacade;
    private readonly IEventBus _eventBus;
    private readonly IServiceProvider _serviceProvider;
    private readonly IMatchStateManager _matchStateManager;
    private readonly EncoderProbe _encoderProbe;
    private readonly IHardwareEncoderGate? _hardwareEncoderGate;
    private readonly IDisposable _sessionEndedSubscription;
    private readonly IDisposable _abortRequestedSubscription;

    // Single-active-recording-per-session invariant.
    private readonly ConcurrentDictionary<GameSessionId, ActiveRecording> _bySession = new();
    private readonly ConcurrentDictionary<RecordingId, ActiveRecording> _byRecording = new();
    private readonly ConcurrentDictionary<RecordingId, byte> _encoderFailureReported = new();
    private readonly ConcurrentDictionary<RecordingId, byte> _abortsTaken = new();

    // A stop has two parts, and they must not be sequenced: stopping the runtime is what releases
    // the shared audio and input captures for whichever recording rides them next, while finalizing
    // the file is what makes this recording playable. StopRecordingAsync begins the first part and
    // returns; the queued second part lands the artifact. Every stop is recorded here so the next start
    // can wait for the ones still releasing a shared capture.
    private readonly object _teardownGate = new();
    private readonly Dictionary<RecordingId, Task> _teardowns = new();

    // Finalizations run one at a time, in order.
    private readonly object _finalizeGate = new();
    private Task _finalizeTail = Task.CompletedTask;

    // Cancelled when the shutdown budget runs out while a finalization is still running.
    private readonly CancellationTokenSource _finalizeAbandon = new();

    public RecordingOrchestrator(
        ILogger<RecordingOrchestrator> logger,
        IRecordingRuntimeFactory runtimeFactory,
        IGameSessionQuery gameSessionQuery,
        IConfigFacade configFacade,
        IEventBus eventBus,
        IServiceProvider serviceProvider,
        IMatchStateManager matchStateManager,
        EncoderProbe encoderProbe,
        IHardwareEncoderGate? hardwareEncoderGate = null)
    {
        _logger = logger;
        _runtimeFactory = runtimeFactory;
        _gameSessionQuery = gameSessionQuery;
        _configFacade = configFacade;
        _eventBus = eventBus;
        _serviceProvider = serviceProvider;
        _matchStateManager = matchStateManager;
        _encoderProbe = encoderProbe;
        _hardwareEncoderGate = hardwareEncoderGate;

        _sessionEndedSubscription = _eventBus.Subscribe<GameSessionEnded>(OnGameSessionEndedAsync);
        _abortRequestedSubscription = _eventBus.Subscribe<RecordingAbortRequested>(OnRecordingAbortRequestedAsync);
    }

    /// <summary>
    /// The runtime reports a hard encoder failure. Report it from a short-lived thread
    /// so the event handler returns at once and frame delivery is not stalled.
    /// </summary>
    private void OnRuntimeEncoderFailed(ActiveRecording recording, string reason)
    {
        // TryAdd lets only the first report per recording through. The runtime may raise
        // EncoderFailed more than once, and a failure can be both raised as an event and found in
        // EncoderFailure at start. The entry is removed when the recording stops.
        if (!_encoderFailureReported.TryAdd(recording.Id, 0))
        {
            return; // the first report owns the abort
        }

        // The task is not awaited. Its body catches everything, so a logging or publish failure
        // never becomes an unobserved fault.
        Task.Run(async () =>
        {
            try
            {
                _logger.LogError(
                    "Recording {RecordingId} (match {MatchId}): the encoder failed - {Reason}",
                    recording.Id, recording.MatchId, reason);

                await _eventBus.PublishAsync(new RuntimeEncoderFailedEvent(reason, DateTimeOffset.UtcNow)
                {
                    RecordingId = recording.Id,
                    SessionId = recording.SessionId,
                    MatchId = recording.MatchId
                }, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Reporting the encoder failure of recording {RecordingId} failed", recording.Id);
            }
        });
    }

    private Task OnRecordingAbortRequestedAsync(RecordingAbortRequested e, CancellationToken ct)
    {
        if (e.RecordingId is not { } recordingId)
        {
            _logger.LogWarning(
                "Recording abort requested ({Code}: {Reason}) without naming a recording - not acted on",
                e.Code, e.Reason);
            return Task.CompletedTask;
        }

        if (!_byRecording.ContainsKey(recordingId))
        {
            _logger.LogDebug(
                "Recording abort requested for {RecordingId} ({Code}), which is no longer recording",
                recordingId, e.Code);
            return Task.CompletedTask;
        }

        // Only the first abort request for a recording starts a stop. Later requests return until
        // the stop clears the entry in StopRemovedRecordingAsync.
        if (!_abortsTaken.TryAdd(recordingId, 0))
        {
            return Task.CompletedTask; // a single abort owns this recording
        }

        // The stop reason lands in the RecordingStopped event. An encoder failure is reported
        // as such; any other abort stops with the same non-discarding reason a session end uses.
        var reason = e.Code == "encoder_failed" ? StopReason.EncoderFailure : StopReason.GameSessionEnded;

        _logger.LogWarning(
            "Aborting recording {RecordingId} ({Code}: {Reason}) - stopping it and keeping what was written",
            recordingId, e.Code, e.Reason);

        // The detection wiring publishes this off its own subscription, so the orchestrator's stop
        // path must not run under that invocation: post it to a thread.
        _ = Task.Run(async () =>
        {
            try
            {
                await StopRecordingAsync(
                    recordingId,
                    reason,
                    TimeSpan.FromSeconds(5))
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Aborting recording {RecordingId} failed", recordingId);
            }
        });
        // The handler completes before the stop has even begun.
        return Task.CompletedTask;
    }

    private async Task<InvalidOperationException> RefuseStartAsync(
        GameSessionId sessionId,
        MatchId matchId,
        Domain.Events.RecordingFailureCode code,
        string reason,
        CancellationToken cancellationToken)
    {
        try
        {
            await _eventBus.PublishAsync(
                new Domain.Events.RecordingFailedEvent(
                    sessionId,
                    matchId,
                    code,
                    reason,
                    DateTimeOffset.UtcNow,
                    Guid.NewGuid(),
                    1,
                    matchId.Value,
                    null,
                    null),
                cancellationToken);
        }
        catch (Exception ex)
        {
            // The refusal still propagates to the start caller; the failure record is
            // best-effort and must not mask the actual reason.
            _logger.LogWarning(ex,
                "Failed to publish RecordingFailedEvent ({Code}) for match {MatchId}",
                code, matchId);
        }

        // The exception is returned, not thrown, so callers write "throw await" and the throw
        // happens at the refusal site. The publish uses the caller's token, so a cancelled start
        // may log a publish failure but still refuses.
        return new InvalidOperationException(reason);
    }

    /// <summary>
    /// Waits a bounded while for background encoder probes to finish, so a start that
    /// follows them immediately still records with the pipeline the probe proves.
    /// </summary>
    private async Task<bool> WaitForEncoderProbesAsync(CancellationToken cancellationToken)
    {
        if (_hardwareEncoderGate is null)
        {
            // Without a gate there are no probes to wait for.
            return true;
        }

        var waited = System.Diagnostics.Stopwatch.StartNew();
        var settled = await _hardwareEncoderGate.WaitForProbesAsync(EncoderProbeWait, cancellationToken)
            .ConfigureAwait(false);
        // Nothing is logged when the probes settled within 50 ms. A wait of 50 ms or more is
        // logged at Information, and probes still unsettled after EncoderProbeWait are logged at
        // Warning.
        if (waited.ElapsedMilliseconds >= 50 || !settled)
        {
            if (settled)
            {
                _logger.LogInformation(
                    "Recording start waited {Ms} ms for the encoder probes to finish", waited.ElapsedMilliseconds);
            }
            else
            {
                _logger.LogWarning(
                    "Encoder probes still running after {Seconds:F0} s - the recording starts with the best encoder proven so far",
                    EncoderProbeWait.TotalSeconds);
            }
        }

        return settled;
    }

    /// <summary>
    /// One active recording per session invariant.
    /// </summary>
    public async Task<RecordingStartResult> StartRecordingAsync(
        GameSessionId sessionId,
        MatchId matchId,
        RecordingStartOptions? options = null,
        CancellationToken cancellationToken = default,
        string? triggeredBy = null)
    {
        _logger.LogInformation(
            "Starting recording for session {SessionId}, match {MatchId}",
            sessionId, matchId);

        // A second start for the same session returns the existing recording with Started = false
        // and publishes nothing. This check is not atomic with the later TryAdd, so two starts can
        // still race past it; the _bySession.TryAdd further down settles that race.
        if (_bySession.TryGetValue(sessionId, out var existing))
        {
            _logger.LogWarning(
                "Recording already active for session {SessionId}, returning existing",
                sessionId);
            return new RecordingStartResult(existing.Id, false, existing.TempPath, existing.FinalPath);
        }

        // Gather the current session context.
        var context = await _gameSessionQuery.GetCurrentContextAsync(cancellationToken);
        // A null context also fails this comparison, so a start without a current session is
        // refused as a mismatch. Past this point, context is known to be non-null.
        if (context?.SessionId != sessionId)
        {
            _logger.LogWarning(
                "Recording start refused: active session mismatch. Expected {Expected}, got {Actual}",
                sessionId, context?.SessionId);
            throw await RefuseStartAsync(
                sessionId, matchId,
                Domain.Events.RecordingFailureCode.SessionMismatch,
                "Something went wrong starting the recording. Try again, or restart VelveNo if it keeps happening.",
                cancellationToken);
        }

        var recConfigResult = await _configFacade.GetRecordingConfigAsync(cancellationToken);
        if (!recConfigResult.CanStart)
        {
            _logger.LogWarning(
                "Recording start refused: {BlockReason}",
                recConfigResult.BlockReason);
            // An empty or whitespace block reason is replaced with the sign-in text, so the
            // failure event and the exception always carry a message.
            throw await RefuseStartAsync(
                sessionId, matchId,
                Domain.Events.RecordingFailureCode.EntitlementsBlocked,
                string.IsNullOrWhiteSpace(recConfigResult.BlockReason)
                    ? "Sign in to record."
                    : recConfigResult.BlockReason,
                cancellationToken);
        }
        if (recConfigResult.ClampedFields.Length > 0)
        {
            _logger.LogInformation(
                "Recording settings clamped: {Fields}",
                string.Join(", ", recConfigResult.ClampedFields));
        }

        var storageConfig = await _configFacade.GetStorageConfigAsync(cancellationToken);

        // Refuse a start that cannot finish. The recordings drive is where the temp file
        // is written and where finalization copies it and remuxes the audio, so a nearly
        // empty drive would fail that step instead. Below the warning threshold the start
        // only warns.
        if (storageConfig is not null && TryGetFreeBytes(storageConfig.RecordingsPath) is { } freeBytes)
        {
            // Example: 2,147,483,648 free bytes divided by 1,073,741,824 gives 2.0 GB.
            var freeGb = freeBytes / (double)(1024L * 1024 * 1024);
            // The hard floor is 3 GiB, which is 3,221,225,472 bytes. It is checked before the
            // configured warning threshold, so a threshold set below 3 GB never lets a start
            // through under the floor. When free space cannot be measured, TryGetFreeBytes returns
            // null and neither check runs.
            if (freeBytes < 3L * 1024 * 1024 * 1024)
            {
                throw await RefuseStartAsync(
                    sessionId, matchId,
                    Domain.Events.RecordingFailureCode.DiskFull,
                    RecordingRefusalCopy.DiskFull(freeGb),
                    cancellationToken);
            }
            // This warning only logs; the start goes ahead.
            if (freeGb < storageConfig.LowSpaceWarningGB)
            {
                _logger.LogWarning(
                    "Low disk space on recordings drive: {FreeGb:F1} GB free (warning threshold {ThresholdGb} GB)",
                    freeGb, storageConfig.LowSpaceWarningGB);
            }
        }

        // Wait for the background encoder probes before validating or picking the codec.
        // The wait is bounded: if the probes do not finish in time, the start proceeds
        // with the best encoder proven so far.
        var probesSettled = await WaitForEncoderProbesAsync(cancellationToken);

        // AV1 needs support checked here, where the codec family travels with the rest of the
        // start request.
        if (recConfigResult.Config.CodecFamily.Equals("av1", StringComparison.OrdinalIgnoreCase))
        {
            // The gate's cached AV1 result is preferred. The probe runs only when there is no gate
            // or the gate has no result yet. A refusal here publishes CodecUnsupported and throws
            // before any runtime is created.
            var av1Support = _hardwareEncoderGate?.Av1Support
                ?? await _encoderProbe.CheckAv1SupportAsync(cancellationToken);
            if (!av1Support.IsSupported)
            {
                throw await RefuseStartAsync(
                    sessionId, matchId,
                    Domain.Events.RecordingFailureCode.CodecUnsupported,
                    "Your graphics card can't record AV1. Set Video format to Auto or H.264 in Recording settings.",
                    cancellationToken);
            }

            _logger.LogInformation(
                "AV1 encoding validated: {Encoder} ({Vendor})",
                av1Support.EncoderName, av1Support.Vendor);
        }

        _logger.LogInformation("Recording config: GameAudioSource = '{GameAudioSource}'",
            recConfigResult.Config.GameAudioSource);

        var canonicalGameId = GameIdCanonicalizer.Canonicalize(context.GameName);
        _logger.LogInformation(
            "Recording for game: display='{DisplayName}', canonical='{CanonicalId}'",
            context.GameName,
            canonicalGameId);

        // Per-game selections live in a dictionary keyed by game id; a game without an entry
        // falls back to the global setting. The null cases: "default" means auto for audio and
        // detection for input.
        string? audioDeviceId = null;
        // The key match ignores case, so "Game" and "game" are both found. If several keys differ
        // only in case, FirstOrDefault takes the first in enumeration order. When nothing matches,
        // the default pair's Value is null, which routes to the global setting.
        var gameAudioDevice = recConfigResult.Config.GameSpecificAudioDevices
            .FirstOrDefault(kvp => kvp.Key.Equals(canonicalGameId, StringComparison.OrdinalIgnoreCase)).Value;

        if (!string.IsNullOrEmpty(gameAudioDevice))
        {
            _logger.LogInformation(
                "Using game-specific audio device for {CanonicalGameId}: {DeviceId}",
                canonicalGameId,
                gameAudioDevice);
            // A per-game value of exactly "default" becomes null, meaning auto. This comparison is
            // case-sensitive, unlike the voice-chat check further down.
            audioDeviceId = gameAudioDevice != "default" ? gameAudioDevice : null;
        }
        else
        {
            _logger.LogDebug(
                "No game-specific audio device for {CanonicalGameId}, using global setting",
                canonicalGameId);
            // The same "default"-to-null rule applies to the global game audio source.
            audioDeviceId = recConfigResult.Config.GameAudioSource != "default"
                ? recConfigResult.Config.GameAudioSource
                : null;
        }

        var inputCaptureMode = InputCaptureMode.Auto;

        _logger.LogInformation(
            "[RecordingOrchestrator] Looking up input method for CanonicalGameId='{CanonicalGameId}'",
            canonicalGameId);
        _logger.LogInformation(
            "[RecordingOrchestrator] GameSpecificInputMethods dictionary has {Count} entries",
            recConfigResult.Config.GameSpecificInputMethods?.Count ?? 0);

        // These entries are logged only; the selection itself happens in the gameInputMethod lookup below.
        if (recConfigResult.Config.GameSpecificInputMethods != null &&
            recConfigResult.Config.GameSpecificInputMethods.Any())
        {
            foreach (var kvp in recConfigResult.Config.GameSpecificInputMethods)
            {
                _logger.LogInformation(
                    "[RecordingOrchestrator]   Entry: Key='{Key}', Value='{Value}'",
                    kvp.Key,
                    kvp.Value);
            }
        }

        // The ?. keeps a null per-game dictionary from throwing; gameInputMethod then stays null
        // and auto-detect is used.
        var gameInputMethod = recConfigResult.Config.GameSpecificInputMethods
            ?.FirstOrDefault(kvp => kvp.Key.Equals(canonicalGameId, StringComparison.OrdinalIgnoreCase)).Value;

        _logger.LogInformation(
            "[RecordingOrchestrator] Lookup result for '{CanonicalGameId}': {Result}",
            canonicalGameId,
            gameInputMethod ?? "(null or not found)");

        if (!string.IsNullOrEmpty(gameInputMethod))
        {
            // Matching ignores case. "keyboard" is accepted as a synonym for "kbm", and any
            // unrecognized value falls back to Auto instead of throwing.
            inputCaptureMode = gameInputMethod.ToLowerInvariant() switch
            {
                "controller" => InputCaptureMode.Controller,
                "kbm" or "keyboard" => InputCaptureMode.Kbm,
                _ => InputCaptureMode.Auto
            };

            _logger.LogInformation(
                "[RecordingOrchestrator] Using game-specific input method for {CanonicalGameId}: {InputMethod} -> {CaptureMode}",
                canonicalGameId,
                gameInputMethod,
                inputCaptureMode);
        }
        else
        {
            _logger.LogInformation(
                "[RecordingOrchestrator] No game-specific input method for {CanonicalGameId}, using auto-detect (mode={Mode})",
                canonicalGameId,
                inputCaptureMode);
        }

        // The "capture input?" gate is applied once, for every consumer. A null selection
        // means input capture is off.
        var selectedInputMode = InputCaptureSelection.Resolve(
                recConfigResult.Config.CaptureControllerInput,
                recConfigResult.Config.CaptureKeyboardMouseInput,
                inputCaptureMode);
        // When capture is off (a null selection), the per-game mode is still passed to the
        // runtime, but Input in the runtime options is false. Whether input is recorded follows
        // selectedInputMode.HasValue, not inputCaptureMode.
        inputCaptureMode = selectedInputMode ?? inputCaptureMode;

        _logger.LogInformation(
            "[RecordingOrchestrator] Final inputCaptureMode that will be passed to SDL: {Mode} (input capture {State})",
            inputCaptureMode,
            selectedInputMode.HasValue ? "on" : "off");

        // Recording settings
        var runtimeOptions = new EffectiveRecordingOptions(
            Resolution: recConfigResult.Config.Resolution,
            Fps: recConfigResult.Config.Fps,
            Mic: recConfigResult.Config.CaptureMic,
            Controller: selectedInputMode.HasValue,
            EncoderKind: "auto",
            CodecFamily: recConfigResult.Config.CodecFamily,
            Quality: recConfigResult.Config.QualityPreset,
            Speakers: recConfigResult.Config.RecordAudio,
            OutputPath: null,
            AudioDeviceId: audioDeviceId,
            MicrophoneDeviceId: recConfigResult.Config.MicrophoneDevice != "default"
                ? recConfigResult.Config.MicrophoneDevice
                : null,
            VoiceChatDeviceId: recConfigResult.Config.CaptureMic
                && !string.IsNullOrWhiteSpace(recConfigResult.Config.VoiceChatDevice)
                && !string.Equals(recConfigResult.Config.VoiceChatDevice, "default", StringComparison.OrdinalIgnoreCase)
                ? recConfigResult.Config.VoiceChatDevice
                : null,
            MicLevel: recConfigResult.Config.MicrophoneVolume / 100f,
            VoiceChatLevel: recConfigResult.Config.VoiceChatVolume / 100f,
            GameAudioLevel: recConfigResult.Config.GameAudioVolume / 100f,
            GameProcessId: context.ProcessId > 0 ? context.ProcessId : null,
            AllowEndpointGameAudio: !ProcessAudioIsolationRequirement.IsSatisfied(),
            MaxBitrateMbps: recConfigResult.Config.MaxBitrateMbps);

        _logger.LogInformation(
            "Runtime options: GameProcessId = {GameProcessId}, AudioDeviceId = '{AudioDeviceId}' (endpoint game audio {EndpointState})",
            runtimeOptions.GameProcessId?.ToString() ?? "none",
            runtimeOptions.AudioDeviceId,
            runtimeOptions.AllowEndpointGameAudio ? "allowed" : "disabled");

        // This condition is only logged. The runtime still starts, and the game audio track is
        // silent.
        if (runtimeOptions.Speakers
            && !runtimeOptions.GameProcessId.HasValue
            && !runtimeOptions.AllowEndpointGameAudio)
        {
            // Not a failure: the recording proceeds, but without a game PID and with endpoint
            // capture disabled the game audio track stays silent.
            _logger.LogWarning(
                "No game PID on session {SessionId}; the game audio track will be silence-only (process isolation cannot be established)",
                sessionId);
        }

        // A stop's teardown releases the captures this recording is about to re-initialize,
        // and the next recording usually starts within milliseconds of the stopped one. Wait
        // for those teardowns to finish the release before this runtime takes the captures;
        // letting the new runtime initialize concurrently would have its capture init race the
        // release. Outside a handoff this returns immediately.
        await WaitForStopsInProgressAsync(cancellationToken);

        // Start the runtime
        var recordingId = new RecordingId(Guid.NewGuid());
        // This linked source belongs to the ActiveRecording once the start succeeds, and the stop
        // disposes it. Every failure path below disposes it here instead.
        var recordingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        IRecordingRuntime? runtime = null;
        // runtimeStarted tells the outer catch whether the runtime still needs a stop and dispose.
        // When StartAsync itself throws, the inner catch has already disposed the runtime, and the
        // outer catch must not dispose it again.
        var runtimeStarted = false;
        try
        {
            var mapName = options?.Metadata?.MapName;
            var gameMode = options?.Metadata?.GameMode;
            runtime = _runtimeFactory.Create();

            RecordingPaths paths;
            try
            {
                paths = await runtime.StartAsync(
                    options: runtimeOptions,
                    frameBus: context.FrameBus,
                    sessionClock: context.SessionClock,
                    gameName: context.GameName,
                    matchId: matchId,
                    gameModeId: gameMode,
                    ct: recordingCts.Token,
                    referenceUtcOverride: context.WgcCaptureManager?.CaptureStartTimeUtc,
                    referenceQpcOverride: context.WgcCaptureManager?.CaptureStartQpc,
                    captureTargetHwnd: context.WgcCaptureManager?.TargetHwnd ?? 0,
                    selectedInputMode: inputCaptureMode,
                    captureCounters: context.CaptureCounters);
            }
            catch
            {
                // Return the captures the runtime acquired before the failure: leaking them
                // would fail every later start.
                try { await runtime.DisposeAsync(); }
                catch (Exception disposeEx)
                {
                    _logger.LogDebug(disposeEx, "Disposing the runtime after a failed start threw");
                }
                // The original start exception is rethrown; a dispose failure is only logged at
                // Debug.
                throw;
            }
            runtimeStarted = true;

            // The settings the clip recorded with - attached to the stop event and written
            // into the clip's row.
            var recordingSettings = new RecordingSettings
            {
                Resolution = recConfigResult.Config.Resolution,
                Framerate = recConfigResult.Config.Fps,

                // What the runtime used, falling back to the request.
                EncoderKind = (runtime.EncoderKind ?? runtimeOptions.EncoderKind).ToLowerInvariant(),
                CodecFamily = runtimeOptions.CodecFamily.ToLowerInvariant(),
                QualityPreset = runtimeOptions.Quality.ToLowerInvariant(),
                MicrophoneEnabled = runtimeOptions.Mic,
                VoiceChatEnabled = !string.IsNullOrWhiteSpace(runtimeOptions.VoiceChatDeviceId),
                GameAudioLevel = runtimeOptions.GameAudioLevel,
                MicLevel = runtimeOptions.MicLevel,
                VoiceChatLevel = runtimeOptions.VoiceChatLevel,
                ControllerInputCaptureEnabled = selectedInputMode.HasValue,
                GameAudioCaptureMode = runtimeOptions.AllowEndpointGameAudio ? "endpoint" : "process"
            };
            // This one JSON snapshot goes into the Started event, the ActiveRecording, and later
            // the Stopped event, so all three carry the same settings.
            var configSnapshot = recordingSettings.ToJson();

            // The attestation keeps the decisions behind this recording with the artifact.
            _logger.LogInformation(
                "Recording attestation: encoder {Encoder}, codec {Codec}, {Resolution}@{Fps} {Quality}",
                recordingSettings.EncoderKind, recordingSettings.CodecFamily,
                recordingSettings.Resolution, recordingSettings.Framerate, recordingSettings.QualityPreset);

            if (_hardwareEncoderGate is { } gate)
            {
                var native = gate.NativeNvenc;
                _logger.LogInformation(
                    "Recording encoder chosen: {Encoder} (feature tier {Tier}, native NVENC {Native}) - encoder probes {ProbeState}",
                    recordingSettings.EncoderKind,
                    gate.FeatureTier,
                    native is null ? "not proven" : native.Available ? "proven" : "unavailable",
                    probesSettled ? "finished before the start" : $"still running after {EncoderProbeWait.TotalSeconds:F0} s, so this is the best encoder proven so far");
            }

            // Track active recording
            var active = new ActiveRecording(
                Id: recordingId,
                SessionId: sessionId,
                MatchId: matchId,
                TempPath: paths.TempPath,
                FinalPath: paths.FinalPath,
                StartTime: DateTimeOffset.UtcNow,
                Cts: recordingCts,
                Runtime: runtime,
                RecordingSettingsJson: configSnapshot,
                Fps: runtimeOptions.Fps);

            // The recording is added to _byRecording before _bySession. For a short time, status
            // queries by id can see a recording that a losing concurrent start removes again when
            // its _bySession.TryAdd fails.
            _byRecording[recordingId] = active;

            // Enforce single active recording per session invariant
            if (!_bySession.TryAdd(sessionId, active))
            {
                _logger.LogWarning(
                    "Concurrent start detected for session {SessionId}, aborting new recording",
                    sessionId);
                _byRecording.TryRemove(recordingId, out _);
                await runtime.StopAsync(CancellationToken.None);
                await runtime.DisposeAsync();
                recordingCts.Dispose();

                // Hand back the winning start's recording when it is still active, so the
                // caller holds an id a later stop will match. The winner already emitted the
                // Started event, so this branch adds none.
                if (_bySession.TryGetValue(sessionId, out var winner))
                {
                    return new RecordingStartResult(
                        winner.Id, false, winner.TempPath, winner.FinalPath);
                }

                _logger.LogWarning(
                    "Concurrent start for session {SessionId} was gone by the time this one aborted",
                    sessionId);
                return new RecordingStartResult(recordingId, false, paths.TempPath, paths.FinalPath);
            }

            _logger.LogInformation(
                "Recording {RecordingId} started successfully: {TempPath} -> {FinalPath}",
                recordingId, paths.TempPath, paths.FinalPath);

            // The handler is attached only after the recording has won its session slot, so a
            // losing start never reports an encoder failure. A failure raised before the attach is
            // caught by the EncoderFailure check just below. If a failure is both raised and
            // present, the dedupe in OnRuntimeEncoderFailed reports it once.
            runtime.EncoderFailed += reason => OnRuntimeEncoderFailed(active, reason);
            if (!string.IsNullOrEmpty(runtime.EncoderFailure))
            {
                OnRuntimeEncoderFailed(active, runtime.EncoderFailure);
            }

            // Set input metadata
            if (runtime.InputCapture != null)
            {
                try
                {
                    // A failure reading input metadata only logs. The recording stays started.
                    var inputType = await runtime.InputCapture.GetInputTypeAsync();
                    var controllerName = await runtime.InputCapture.GetControllerNameAsync();

                    _matchStateManager.SetInputMetadata(inputType, controllerName);
                    _logger.LogInformation(
                        "Set input metadata for match {MatchId}: Type={InputType}, Controller={ControllerName}",
                        matchId, inputType, controllerName ?? "None");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to set input metadata for match {MatchId}",
                        matchId);
                }
            }

            // Emit start event
            var metadata = new Dictionary<string, string>
            {
                ["triggeredBy"] = triggeredBy ??
                    (context.Mode == StartMode.Manual ? "manual" : "auto")
            };
            // This publish uses the caller's token. If it throws, the outer catch tears down the
            // recording even though the runtime is running and the recording is already in both
            // maps.
            await _eventBus.PublishAsync(
                new Domain.Events.RecordingStartedEvent(
                    sessionId,
                    matchId,
                    recordingId,
                    runtimeOptions,
                    DateTimeOffset.UtcNow,
                    Guid.NewGuid(),
                    1,
                    null,
                    null,
                    metadata)
                {
                    TempPath = paths.TempPath,
                    FinalPath = paths.FinalPath,
                    Sidecars = RecordingSidecarPaths.For(paths.TempPath),
                    Fps = runtimeOptions.Fps,
                    RecordingSettingsJson = configSnapshot,
                    GameName = context.GameName,
                    MapName = mapName,
                    GameMode = gameMode,
                    StartedAt = active.StartTime
                },
                cancellationToken);

            return new RecordingStartResult(recordingId, true, paths.TempPath, paths.FinalPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to start recording for session {SessionId}",
                sessionId);

            // The id is removed unconditionally. Only this start ever added this new Guid-based
            // id.
            _byRecording.TryRemove(recordingId, out _);
            if (runtime != null && runtimeStarted)
            {
                // Only release what THIS start acquired: after a concurrent start lost its
                // TryAdd race, _bySession can hold the winner's entry for this session.
                if (_bySession.TryGetValue(sessionId, out var byThisStart)
                    && ReferenceEquals(byThisStart.Runtime, runtime))
                {
                    // The KeyValuePair overload removes the entry only while it still holds this
                    // start's record. A winner's entry for the same session is never removed here.
                    _bySession.TryRemove(new KeyValuePair<GameSessionId, ActiveRecording>(sessionId, byThisStart));
                }

                // Stop and dispose are each wrapped so a failure in one still runs the other and
                // never hides the original exception, which is rethrown below.
                try { await runtime.StopAsync(CancellationToken.None); }
                catch (Exception stopEx)
                {
                    _logger.LogWarning(stopEx, "Stopping the runtime after a failed start threw");
                }

                try { await runtime.DisposeAsync(); }
                catch (Exception disposeEx)
                {
                    _logger.LogWarning(disposeEx, "Disposing the runtime after a failed start threw");
                }
            }

            recordingCts.Dispose();
            throw;
        }
    }

    public async Task<RecordingResult> StopRecordingAsync(
        RecordingId recordingId,
        StopReason reason = StopReason.MatchEnded,
        TimeSpan? drainTimeout = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Stopping recording {RecordingId}, reason: {Reason}",
            recordingId, reason);

        // Removing the recording from the maps and registering the teardown are one step:
        // a start that finds the recording already gone must not slip past the handoff wait.
        var teardown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        ActiveRecording? recording;
        // Taking the recording out of both maps and registering its teardown happen under one
        // lock, which WaitForStopsInProgressAsync also takes. A start that no longer sees the
        // recording in _bySession must therefore already see its teardown in _teardowns. If the
        // two steps were split, a start could run between them and initialize its captures while
        // this stop is still releasing them.
        lock (_teardownGate)
        {
            if (_byRecording.TryRemove(recordingId, out recording))
            {
                _bySession.TryRemove(recording.SessionId, out _);
                _teardowns[recordingId] = teardown.Task;
            }
        }

        // An unknown or already-stopped id publishes nothing and returns a Failed result with
        // empty paths. A second stop of the same recording always lands here.
        if (recording == null)
        {
            _logger.LogWarning("Recording {RecordingId} not found", recordingId);
            return new RecordingResult
            {
                RecordingId = recordingId,
                FinalPath = string.Empty,
                FileSizeBytes = 0,
                ActiveDuration = TimeSpan.Zero,
                WallDuration = TimeSpan.Zero,
                FramesCaptured = 0,
                FramesDropped = 0,
                AverageFps = 0,
                IsComplete = false,
                FinalState = RecordingState.Failed
            };
        }

        try
        {
            return await StopRemovedRecordingAsync(recording, reason, drainTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            lock (_teardownGate)
            {
                _teardowns.Remove(recordingId);
            }

            // The teardown is completed only after its entry is gone from _teardowns. It is
            // completed in a finally block, so a stop that throws still releases every waiting
            // start. The source was created with RunContinuationsAsynchronously, so waiting starts
            // never resume inline on this thread.
            teardown.TrySetResult();
        }
    }

    /// <summary>
    /// Waits for every recording stop still releasing its shared captures. The captures
    /// are machine-wide and a recording's runtime can only acquire what the previous
    /// stop's runtime has already released. The wait covers the runtime teardown only;
    /// the queued finalization is not waited on.
    /// </summary>
    public async Task WaitForStopsInProgressAsync(CancellationToken cancellationToken = default)
    {
        Task[] releases;
        lock (_teardownGate)
        {
            // The teardowns are copied under the lock so the dictionary is not read while a stop
            // adds or removes an entry. A stop that registers after this copy is not waited on by
            // this call.
            releases = [.. _teardowns.Values];
        }

        if (releases.Length == 0)
        {
            return;
        }

        _logger.LogInformation(
            "Waiting for {Count} recording stop(s) still releasing the shared audio and input captures",
            releases.Length);
        // Cancellation only ends this wait. The teardowns themselves keep running, so a cancelled
        // start can still leave a capture release in progress.
        await Task.WhenAll(releases).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task<RecordingResult> StopRemovedRecordingAsync(
        ActiveRecording recording,
        StopReason reason,
        TimeSpan? drainTimeout,
        CancellationToken cancellationToken)
    {
        var recordingId = recording.Id;

        // Clear at stop so the bookkeeping for this recording retires with it.
        _encoderFailureReported.TryRemove(recordingId, out _);
        _abortsTaken.TryRemove(recordingId, out _);

        RecordingStopResult? stopResult = null;
        var duration = TimeSpan.Zero;
        Exception? stopException = null;

        try
        {
            // Cancel capture
            await recording.Cts.CancelAsync();

            // The runtime stop is bounded by the drain timeout, 10 s unless given.
            using var stopTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The drain is bounded by drainTimeout, or 10 s when none is given, and it is also
            // linked to the stop caller's token. A timeout surfaces as an exception and is handled
            // by the catch as a failed stop.
            stopTimeout.CancelAfter(drainTimeout ?? TimeSpan.FromSeconds(10));
            stopResult = await recording.Runtime.StopAsync(stopTimeout.Token);

            // The duration is wall-clock time from the start to the end of the drain. Pauses are
            // not subtracted. For example, a recording started at 12:00:00 and drained by 12:10:30
            // has a duration of 10 min 30 s.
            duration = DateTimeOffset.UtcNow - recording.StartTime;

            // Update match state with actual duration (accounts for mid-match restart).
            var durationMs = (int)duration.TotalMilliseconds;
            _matchStateManager.SetDuration(durationMs);
            _logger.LogInformation(
                "Set duration for match {MatchId}: {DurationMs}ms",
                recording.MatchId, durationMs);

            // Diagnostic: the match state after SetDuration.
            var matchStateAfterStop = _matchStateManager.GetCurrentState();
            _logger.LogInformation(
                "[DEBUG] MatchState after SetDuration: InputType={InputType}, ControllerName={ControllerName}, DurationMs={DurationMs}",
                matchStateAfterStop?.InputType ?? "NULL",
                matchStateAfterStop?.ControllerName ?? "NULL",
                matchStateAfterStop?.DurationMs?.ToString() ?? "NULL");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping recording {RecordingId}", recordingId);
            stopException = ex;
            // On a failed stop, the duration still runs to now so the Stopped event carries a
            // length. stopResult stays null.
            duration = DateTimeOffset.UtcNow - recording.StartTime;
        }

        // Capture the match facts at the stop, before the stop event publishes, so handlers
        // see the state of the match that just ended.
        var factsAtStop = CaptureFactsAtStop(recordingId);

        // The token source is disposed only after StopAsync has returned or failed, and it is
        // never used again.
        recording.Cts.Dispose();

        // DISPOSE via IAsyncDisposable ONLY (returns captures to the pool)
        try
        {
            // Dispose runs on both success and failure of the stop, so shared captures go back
            // even when the drain timed out.
            await recording.Runtime.DisposeAsync();
        }
        catch (Exception disposeEx)
        {
            _logger.LogWarning(
                disposeEx,
                "Disposing the runtime for {RecordingId} threw",
                recordingId);
        }

        // The discard branch deletes files only when the stop produced a result. With a null
        // stopResult, nothing is deleted, but the Stopped event is still published. Discarded
        // recordings are never queued for finalization.
        if (reason.Discards())
        {
            // Discarding recordings: delete every file the recording left behind.
            if (stopResult != null)
            {
                _logger.LogInformation(
                    "Discarding recording {RecordingId} ({Reason}), deleting files",
                    recordingId, reason);

                // The deletion setting is read once, so every file of this recording is treated
                // the same way.
                var deletionDisabled = LocalDeletionDisabled();
                if (!string.IsNullOrEmpty(stopResult.FinalPath) && File.Exists(stopResult.FinalPath))
                {
                    DeleteDiscardedFile(stopResult.FinalPath, "finalized file", deletionDisabled);
                }
                foreach (var segment in stopResult.SegmentPaths)
                {
                    if (!string.IsNullOrEmpty(segment) && File.Exists(segment))
                    {
                        DeleteDiscardedFile(segment, "segment file", deletionDisabled);
                    }
                }
                if (!string.IsNullOrEmpty(recording.TempPath) && File.Exists(recording.TempPath))
                {
                    DeleteDiscardedFile(recording.TempPath, "temp file", deletionDisabled);
                }

                // The controller input file may sit under the name the stop result reports or
                // under the one derived from the temp path; sweep both.
                var sidecarCandidates = new List<string>();
                if (!string.IsNullOrEmpty(stopResult.ControllerSidecarPath))
                {
                    sidecarCandidates.Add(stopResult.ControllerSidecarPath);
                }
                if (!string.IsNullOrEmpty(recording.TempPath))
                {
                    sidecarCandidates.Add(Path.ChangeExtension(recording.TempPath, ".controller.json"));
                }
                // Distinct ignores case, so when both names agree, the file is deleted only once.
                foreach (var candidate in sidecarCandidates
                             .Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    if (File.Exists(candidate))
                    {
                        DeleteDiscardedFile(candidate, "controller input file", deletionDisabled);
                    }
                }

                // The per-recording sidecars go away with the clip.
                foreach (var sidecar in DiscardedSidecarPaths(recording.TempPath, stopResult.FinalPath))
                {
                    if (File.Exists(sidecar))
                    {
                        DeleteDiscardedFile(sidecar, "recording sidecar", deletionDisabled);
                    }
                }
            }

            // A discarded recording still publishes its stop, without a video path.
            await PublishStoppedAsync(recording, reason, duration, stopResult, null, factsAtStop)
                .ConfigureAwait(false);
        }
        else
        {
            // The match is marked stopped only for kept recordings.
            _matchStateManager.MarkRecordingStopped(recording.MatchId);

            if (stopResult != null)
            {
                _logger.LogInformation(
                    "Recording {RecordingId} stopped after {Duration}, {FramesAttempted} frames attempted, {BytesWritten} bytes - finalization queued",
                    recordingId, duration, stopResult.FramesAttempted, stopResult.TotalBytesWritten);
            }

            // Only the message is captured, so the queued finalization does not hold on to the
            // exception object.
            var stopFailureForPublish = stopException?.Message;
            // The finalization runs later, after every earlier stop's finalization.
            // StopRecordingAsync returns before the file is final, which is why the returned
            // FinalPath may not be playable yet.
            EnqueueFinalization(recordingId, ct => FinalizeAndPublishAsync(
                recording, reason, duration, stopResult, stopFailureForPublish, factsAtStop, ct));
        }

        // A stop that threw, or that produced no result, returns a Failed result with zero frames
        // and ActiveDuration zero. Only WallDuration keeps the elapsed time.
        return stopException != null || stopResult == null
            ? FailedStopResult(recordingId, duration, stopException)
            : new RecordingResult
            {
                RecordingId = recordingId,
                FinalPath = reason.Discards() ? string.Empty : stopResult.FinalPath,
                FileSizeBytes = reason.Discards() ? 0 : stopResult.TotalBytesWritten,
                ActiveDuration = duration,
                WallDuration = duration,
                FramesCaptured = stopResult.FramesAttempted,
                FramesDropped = stopResult.FramesDropped,
                AverageFps = !reason.Discards() && stopResult.FramesAttempted > 0 && duration.TotalSeconds > 0
                    ? stopResult.FramesAttempted / duration.TotalSeconds
                    : 0,
                IsComplete = !reason.Discards(),
                FinalState = RecordingState.Stopped
            };
    }

    private static RecordingResult FailedStopResult(
        RecordingId recordingId,
        TimeSpan duration,
        Exception? stopException) => new()
        {
            RecordingId = recordingId,
            FinalPath = string.Empty,
            FileSizeBytes = 0,
            ActiveDuration = TimeSpan.Zero,
            WallDuration = duration,
            FramesCaptured = 0,
            FramesDropped = 0,
            AverageFps = 0,
            IsComplete = false,
            FinalState = RecordingState.Failed,
            ErrorMessage = stopException?.Message ?? "Unknown error"
        };

    /// <summary>
    /// Finalizes (container preparation), then publishes RecordingStopped with the
    /// artifact path - the event consumers need the file to be playable. A recording
    /// without playable video publishes the stop with no path and a failure reason:
    /// consumers must always learn that a recording ended.
    /// </summary>
    /// <remarks>
    /// <paramref name="stopResult"/> may be null when the runtime's stop failed.
    /// Finalization cannot run without the stop result, so it is skipped.
    /// </remarks>
    private async Task FinalizeAndPublishAsync(
        ActiveRecording recording,
        StopReason reason,
        TimeSpan duration,
        RecordingStopResult? stopResult,
        string? stopFailure,
        MatchFacts? factsAtStop,
        CancellationToken abandon)
    {
        // Three cases, in order. A null stopResult produces a failure reason that includes the
        // stop error. A result with VideoPlayable false produces the runtime's VideoFailure, or
        // the fixed text when that is null. A playable result produces null.
        var unplayableReason = stopResult is null
            ? $"the recording could not be stopped cleanly ({stopFailure ?? "unknown error"})"
            : stopResult.VideoPlayable ? null : stopResult.VideoFailure ?? "the encoder output was not playable";

        if (unplayableReason is not null)
        {
            _logger.LogError(
                "Recording {RecordingId} has no playable video: {Reason}",
                recording.Id, unplayableReason);

            // With a failure reason, PublishStoppedAsync sends a null FinalVideoPath, so consumers
            // learn the recording ended without a file. Finalization is skipped.
            await PublishStoppedAsync(recording, reason, duration, stopResult, null, factsAtStop, unplayableReason)
                .ConfigureAwait(false);
            return;
        }

        var publishedFinalPath = stopResult?.FinalPath;
        if (stopResult != null)
        {
            try
            {
                // A new scope is made for each finalization, so scoped dependencies of
                // RecordingFinalizationService are created and disposed per recording.
                using var scope = _serviceProvider.CreateScope();
                var finalizationService = scope.ServiceProvider.GetRequiredService<RecordingFinalizationService>();

                _logger.LogInformation(
                    "Starting finalization for {RecordingId}",
                    recording.Id);

                // The abandon token reaches the finalization service. When it is cancelled, the
                // exception lands in the catch below, and the fallback video path is published.
                var finalResult = await finalizationService.FinalizeRecordingAsync(
                    recording.TempPath,
                    recording.FinalPath,
                    recording.Fps,
                    stopResult.ControllerSidecarPath,
                    abandon);

                _logger.LogInformation(
                    "Finalization complete for {RecordingId}, final path: {Path}",
                    recording.Id, finalResult.FinalVideoPath);

                publishedFinalPath = finalResult.FinalVideoPath;
            }
            catch (Exception ex)
            {
                // After a failed finalization, the clip is still published as stopped, with the
                // best path available.
                publishedFinalPath = VideoAfterFailedFinalization(recording.FinalPath, stopResult.FinalPath);
                _logger.LogError(ex, "Failed to finalize recording {RecordingId}, using {Path}",
                    recording.Id, publishedFinalPath);
            }
        }

        await PublishStoppedAsync(recording, reason, duration, stopResult, publishedFinalPath, factsAtStop)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The video a clip has once finalization has failed: the final path when it holds a
    /// complete video, otherwise the path the runtime reported.
    /// </summary>
    internal static string? VideoAfterFailedFinalization(string? finalPath, string? reportedPath)
    {
        // The final path is used only when the journal confirms it holds a complete video.
        // Otherwise the runtime's reported path is returned, which may itself be null.
        if (!string.IsNullOrEmpty(finalPath)
            && FinalizationMuxJournal.IsCompleteVideo(finalPath))
        {
            return finalPath;
        }

        return reportedPath;
    }

    private MatchFacts? CaptureFactsAtStop(RecordingId recordingId)
    {
        try
        {
            var matchState = _matchStateManager.GetCurrentState();
            // A result is deduced only when the match state has none. For example, with no result
            // and scores 3 and 1, the stored result becomes "victory".
            var deducedResult = matchState is null
                ? null
                : DeriveResultFromScores(matchState.MatchResult, matchState.TeamScore, matchState.OpposingTeamScore);
            var matchDto = matchState is not null ? new MatchFacts(
                Game: matchState.Game,
                MapName: matchState.MapName,
                GameMode: matchState.GameMode,
                MatchResult: deducedResult,
                TeamScore: matchState.TeamScore,
                OpposingTeamScore: matchState.OpposingTeamScore,
                LobbyType: matchState.LobbyType,
                ExternalMatchId: matchState.ExternalMatchId,
                InputType: matchState.InputType,
                ControllerName: matchState.ControllerName,
                DurationMs: matchState.DurationMs,
                ModeId: matchState.ModeId,
                MatchEndedAtUtc: matchState.EndedTime,
                ScoreTimeline: matchState.ScoreTimeline,
                StartingSR: matchState.StartingSkillRating,
                EndingSR: matchState.EndingSkillRating,
                ModeVariant: matchState.ModeVariant,
                PrivateGameCode: matchState.PrivateGameCode,
                EndedByHost: matchState.EndedByHost,
                LobbyBots: matchState.LobbyBots
            ) : null;

            if (matchDto is not null)
            {
                // Warning level when a result is stored without both scores read.
                _logger.Log(
                    (matchDto.TeamScore is null || matchDto.OpposingTeamScore is null) && matchDto.MatchResult is not null
                        ? LogLevel.Warning
                        : LogLevel.Information,
                    "Match facts stored at the recording stop for match {MatchId} (recording {RecordingId}): Game={Game}, Map={Map}, Mode={Mode}, Result={Result}, Score={Score}",
                    matchState!.MatchId, recordingId,
                    matchDto.Game ?? "null",
                    matchDto.MapName ?? "null",
                    matchDto.GameMode ?? "null",
                    matchDto.MatchResult ?? "null",
                    StoredScoreText(matchDto.TeamScore, matchDto.OpposingTeamScore));
            }
            else
            {
                _logger.LogInformation(
                    "No match facts at the recording stop for {RecordingId}: no match state",
                    recordingId);
            }

            _logger.LogInformation(
                "[DEBUG] FactsAtStop captured: InputType={InputType}, ControllerName={ControllerName}, DurationMs={DurationMs}, MatchState was {MatchStateNull}",
                matchDto?.InputType ?? "NULL",
                matchDto?.ControllerName ?? "NULL",
                matchDto?.DurationMs?.ToString() ?? "NULL",
                matchState is null ? "NULL" : "NOT NULL");

            return matchDto;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to capture the match facts at stop for {RecordingId}",
                recordingId);
            // Any failure while reading the match state yields null facts. The stop still
            // publishes.
            return null;
        }
    }

    private async Task PublishStoppedAsync(
        ActiveRecording recording,
        StopReason reason,
        TimeSpan duration,
        RecordingStopResult? stopResult,
        string? finalPath,
        MatchFacts? factsAtStop,
        string? failureReason = null)
    {
        var recordingId = recording.Id;
        try
        {
            _logger.LogInformation(
                "[EVENT_PUB] About to publish RecordingStoppedEvent for {RecordingId}",
                recordingId);

            await _eventBus.PublishAsync(
                new Domain.Events.RecordingStoppedEvent(
                    recording.SessionId,
                    recording.MatchId,
                    recordingId,
                    duration,
                    stopResult?.FramesAttempted ?? 0,
                    DateTimeOffset.UtcNow,
                    Guid.NewGuid(),
                    FinalPath: reason.Discards() || failureReason != null
                        ? null : finalPath ?? stopResult?.FinalPath,
                    RecordingSettingsJson: recording.RecordingSettingsJson,
                    StartTime: recording.StartTime,
                    // The match facts as captured at the stop, not at publish time.
                    FactsAtStop: factsAtStop)
                {
                    Reason = reason,
                    DiscardedPath = reason.Discards()
                        ? string.IsNullOrEmpty(stopResult?.FinalPath) ? recording.FinalPath : stopResult.FinalPath
                        : null,
                    FailureReason = reason.Discards() ? null : failureReason
                },
                CancellationToken.None).ConfigureAwait(false);

            _logger.LogInformation(
                "[EVENT_PUB] Successfully published RecordingStoppedEvent for {RecordingId}",
                recordingId);

            // Diagnostics are published only for kept recordings. A failure in the Stopped publish
            // skips them too, because both publishes share this try block.
            if (!reason.Discards())
            {
                // The per-recording diagnostics record, assembled once here.
                await _eventBus.PublishAsync(
                    new Domain.Events.RecordingDiagnosticsCaptured(
                        recording.SessionId,
                        recording.MatchId,
                        reason.ToString(),
                        factsAtStop,
                        stopResult?.VideoStats,
                        DateTimeOffset.UtcNow,
                        Guid.NewGuid()),
                    CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to publish RecordingStopped event for {RecordingId}",
                recordingId);
        }
    }

    /// <summary>
    /// The stored score, spelled so a half-read result never grades as a recorded one:
    /// the exact numbers when both were read, "not read" when neither was, and otherwise
    /// the read count paired with "not read" for the missing one.
    /// </summary>
    internal static string StoredScoreText(int? teamScore, int? opposingScore) =>
        teamScore is { } team && opposingScore is { } opposing
            ? $"{team}-{opposing}"
            : teamScore is null && opposingScore is null
                ? "not read"
                : $"{StoredScoreCount(teamScore)}-{StoredScoreCount(opposingScore)} (partly read)";

    private static string StoredScoreCount(int? count) => count?.ToString() ?? "not read";

    /// <summary>
    /// The result a row stores: the existing value when there is one, otherwise a win/draw/loss
    /// deduced from the two scores. A half-read score deduces nothing.
    /// </summary>
    internal static string? DeriveResultFromScores(string? existingResult, int? teamScore, int? opposingScore) =>
        !string.IsNullOrWhiteSpace(existingResult)
            ? existingResult
            : teamScore is { } team && opposingScore is { } opposing
                ? team > opposing
                    ? "victory"
                    : team < opposing
                        ? "defeat"
                        : "draw"
                : existingResult;

    /// <summary>
    /// Finalizations run one at a time, in the order the recordings stopped.
    /// </summary>
    private void EnqueueFinalization(RecordingId recordingId, Func<CancellationToken, Task> finalize)
    {
        lock (_finalizeGate)
        {
            // ContinueWith runs the next finalization whether the previous one completed, faulted
            // or was cancelled, so one failure never stalls the queue. The async lambda makes a
            // Task<Task>, and Unwrap turns it into a task that completes when the finalization
            // itself ends. Without Unwrap, the tail would complete at the first await and
            // finalizations would overlap.
            _finalizeTail = _finalizeTail.ContinueWith(async _ =>
            {
                try
                {
                    // Every queued finalization gets the same abandon token. Once shutdown cancels
                    // it, the finalization running now and every later one see it already
                    // cancelled.
                    await finalize(_finalizeAbandon.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Finalization of recording {RecordingId} failed", recordingId);
                }
            }, CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap();
        }
    }

    /// <summary>
    /// Waits for every queued finalization to land its artifact - used before shutdown,
    /// so a race with process exit cannot lose the last recording. When the budget runs
    /// out the finalization still running is cancelled - its video stays on disk, only its
    /// audio mux is lost.
    /// </summary>
    internal async Task WaitForFinalizationsAsync(CancellationToken cancellationToken)
    {
        // When the shutdown budget's token fires, the finalization still running is cancelled
        // through _finalizeAbandon. The registration is disposed when this method returns, so a
        // later cancellation of the same token does nothing here.
        await using var _ = cancellationToken.Register(() =>
        {
            // The source may already be disposed.
            _logger.LogWarning("Shutdown budget spent with a finalization still running - abandoning the audio mux; the video-only file is recorded");
            try { _finalizeAbandon.Cancel(); }
            catch (ObjectDisposedException) { }
        });

        // A finalization can be enqueued while this method is waiting, which replaces
        // _finalizeTail. The loop reads the tail again after each wait and returns only when the
        // latest tail it saw had already completed.
        while (true)
        {
            Task tail;
            lock (_finalizeGate)
            {
                tail = _finalizeTail;
            }

            if (tail.IsCompleted)
            {
                return;
            }

            // WaitAsync throws once the budget is cancelled, so the caller sees the cancellation
            // even when the abandoned finalization has not ended yet.
            await tail.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A recording counts as not recording from the moment its stop begins, even while its teardown
    /// and finalization are still running.
    /// </summary>
    public bool IsRecording(GameSessionId sessionId) => _bySession.ContainsKey(sessionId);

    public bool TryGetActiveRecording(GameSessionId sessionId, out RecordingId recordingId)
    {
        if (_bySession.TryGetValue(sessionId, out var active))
        {
            recordingId = active.Id;
            return true;
        }

        recordingId = default;
        return false;
    }

    public RecordingStatus? GetStatus(RecordingId recordingId)
    {
        if (!_byRecording.TryGetValue(recordingId, out var active))
        {
            return null;
        }

        var activeDuration = DateTimeOffset.UtcNow - active.StartTime;
        var liveStats = active.Runtime.GetLiveStats();

        return new RecordingStatus
        {
            RecordingId = recordingId,
            SessionId = active.SessionId,
            MatchId = active.MatchId,
            State = RecordingState.Recording,
            ActiveElapsed = activeDuration,
            WallElapsed = activeDuration,
            FramesCaptured = liveStats.FramesCaptured,
            FramesDropped = liveStats.FramesDropped,
            BytesWritten = File.Exists(active.TempPath) ? new FileInfo(active.TempPath).Length : 0,
            CurrentFps = liveStats.CurrentFps,
            BufferedFrames = liveStats.BufferedFrames,
            BufferUtilization = liveStats.BufferUtilization,
            LastUpdated = DateTimeOffset.UtcNow
        };
    }

    public async IAsyncEnumerable<RecordingStatus> StreamStatusAsync(
        RecordingId recordingId,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var status = GetStatus(recordingId);
            // The stream ends quietly once the recording has stopped. It does not throw.
            if (status == null) break;

            yield return status;
            // Polling is fixed at one status per second. Cancellation during the delay throws
            // OperationCanceledException out of the enumeration.
            await Task.Delay(1000, cancellationToken);
        }
    }

    public Task<IReadOnlyList<RecordingStatus>> ListActiveAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<RecordingStatus>>(_byRecording.Values
            .Select(r => GetStatus(r.Id))
            .Where(s => s != null)
            .ToList()!);

    public Task<bool> PauseRecordingAsync(RecordingId recordingId, CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("PauseRecordingAsync not yet implemented for {RecordingId}", recordingId);
        return Task.FromResult(false);
    }

    public Task<bool> ResumeRecordingAsync(RecordingId recordingId, CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("ResumeRecordingAsync not yet implemented for {RecordingId}", recordingId);
        return Task.FromResult(false);
    }

    public async Task<int> StopAllAsync(
        StopReason reason = StopReason.Shutdown,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stopping all {Count} active recordings", _byRecording.Count);

        // The ids are copied first, so recordings started during StopAll are not stopped by this
        // call.
        var recordingIds = _byRecording.Keys.ToList();
        // All stops run concurrently, each with a 5 s drain bound and linked to the caller's
        // token.
        var tasks = recordingIds.Select(id => StopRecordingAsync(
            id,
            reason,
            TimeSpan.FromSeconds(5),
            cancellationToken)).ToList();

        await Task.WhenAll(tasks);
        // Wait for the queued finalizations over the same budget the stops had.
        await WaitForFinalizationsAsync(cancellationToken);
        return tasks.Count;
    }

    private async Task OnGameSessionEndedAsync(GameSessionEnded evt, CancellationToken ct)
    {
        // Check if there's an active recording for this session
        var sessionId = new GameSessionId(evt.SessionId);
        if (_bySession.TryGetValue(sessionId, out var recording))
        {
            _logger.LogWarning(
                "Game session {SessionId} ended unexpectedly with active recording {RecordingId}, stopping recording",
                sessionId, recording.Id);

            // Stop the recording gracefully
            await StopRecordingAsync(recording.Id, StopReason.GameSessionEnded, cancellationToken: ct);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first keeps new session-end or abort events from starting stops while
        // StopAll runs.
        _sessionEndedSubscription?.Dispose();
        _abortRequestedSubscription?.Dispose();
        try
        {
            // CancellationToken.None means dispose waits for every stop and every queued
            // finalization, with no shutdown budget.
            await StopAllAsync(StopReason.Shutdown, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "StopAll during dispose failed");
        }
    }

    /// <summary>
    /// Whether Storage:Cleanup:DisableDeletion is set, in which case discarded recordings'
    /// files are kept and only logged.
    /// </summary>
    private bool LocalDeletionDisabled()
    {
        try
        {
            // With no options registered, deletion stays enabled (false).
            return _serviceProvider.GetService<IOptions<Shared.Application.StorageCleanupOptions>>()
                ?.Value.DisableDeletion ?? false;
        }
        catch (Exception ex)
        {
            // Fail closed: a read failure keeps the files rather than deleting them.
            _logger.LogWarning(ex,
                "Could not read Storage:Cleanup:DisableDeletion; keeping the discarded recording's files");
            // When the setting cannot be read, the files are kept.
            return true;
        }
    }

    private void DeleteDiscardedFile(string path, string what, bool deletionDisabled)
    {
        if (deletionDisabled)
        {
            _logger.LogWarning(
                "Storage:Cleanup:DisableDeletion - would delete {What}: {Path}", what, path);
            return;
        }

        try
        {
            // A failed delete, such as a file that is locked or already gone, is logged and
            // skipped, so the remaining files are still tried.
            File.Delete(path);
            _logger.LogInformation("Deleted {What}: {Path}", what, path);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to delete {What}: {Path}", what, path);
        }
    }

    /// <summary>
    /// Per-recording files a discarded recording leaves behind, next to the temp and the
    /// final video: the per-source WAVs with their markers and anchors, the per-source
    /// microphone and voice-chat M4As, and the clip's JSON sidecar.
    /// </summary>
    internal static IReadOnlyList<string> DiscardedSidecarPaths(string? tempVideoPath, string? finalVideoPath)
    {
        var paths = new List<string>();
        foreach (var clip in new[] { tempVideoPath, finalVideoPath })
        {
            if (string.IsNullOrEmpty(clip))
                continue;

            // The extension is stripped before the suffixes are added. For example, "x\clip.mp4"
            // yields "x\clip_game.wav", "x\clip_mic.m4a" and so on, while the JSON sidecar keeps
            // the extension: "x\clip.mp4.json". That is 12 candidates per clip path.
            var clipBase = Path.ChangeExtension(clip, extension: null);
            foreach (var source in new[] { "_game", "_mic", "_voice" })
            {
                paths.Add(clipBase + source + ".wav");
                paths.Add(clipBase + source + ".wav.json");
                paths.Add(clipBase + source + ".wav.anchor.json");
            }
            paths.Add(clipBase + "_mic.m4a");
            paths.Add(clipBase + "_voice.m4a");
            paths.Add(clip + ".json");
        }

        // When the temp and final paths are the same, ignoring case, the duplicate candidates
        // collapse into one.
        return paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Free bytes on the drive behind <paramref name="path"/>, or null when it cannot
    /// be established (relative path with no root, unmounted or unreadable drive).
    /// Unknown space never blocks a start - only a measured shortage does.
    /// </summary>
    private long? TryGetFreeBytes(string path)
    {
        try
        {
            // Any exception from path resolution or drive access returns null, so an unknown
            // amount of free space never blocks a start.
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
                return null;

            var drive = new DriveInfo(root);
            // A drive that is not ready counts as unknown, not as full.
            return drive.IsReady ? drive.AvailableFreeSpace : null;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "Could not determine free space for {Path}; skipping low-disk guard", path);
            return null;
        }
    }

    /// <summary>
    /// Active recording state for tracking.
    /// </summary>
    private sealed record ActiveRecording(
        RecordingId Id,
        GameSessionId SessionId,
        MatchId MatchId,
        string TempPath,
        string FinalPath,
        DateTimeOffset StartTime,
        CancellationTokenSource Cts,
        IRecordingRuntime Runtime,
        string RecordingSettingsJson,
        int Fps);
}
