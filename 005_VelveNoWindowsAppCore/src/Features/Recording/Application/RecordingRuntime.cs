/*
 * Drives a single recording from start to stop and names its files. StartAsync subscribes to the
 * frame bus, waits for the first frame, starts the encoder at that frame's size, stamps the video
 * time base and writes that frame. It then starts audio, optional controller input and a
 * background pump that feeds the remaining frames through WriteAsync. WriteAsync maps each frame's
 * capture time to a slot of the fixed frame period, so the output keeps real time, and counts late
 * drops and requested repeats. StopAsync fills the timeline up to now and stops the pump, input,
 * audio and encoder in that order; a failed start runs the same teardown. RecordingFileNames
 * computes the temp and final video paths from the storage settings.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Recording.Application.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Gpu;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// One recording's pipeline. It subscribes to the session's frame bus as the encoder stream, starts
/// the encoder at the first frame's size, places frames on the fixed-rate timeline (a late frame is
/// dropped, a gap is filled with repeats of the last picture), runs the audio tracks and the input
/// capture, and reports live stats and the stop result.
/// </summary>
public sealed class RecordingRuntime : IRecordingRuntime
{
    /// <summary>
    /// A recording that gets no frame within this time fails to start.
    /// </summary>
    private static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// How long the pump waits for a frame before it pads the timeline with repeats.
    /// </summary>
    private static readonly TimeSpan IdleTick = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// The longest that stopping waits for the frame pump or the input pump to finish.
    /// </summary>
    private static readonly TimeSpan PumpJoinTimeout = TimeSpan.FromSeconds(5);

    private readonly IEncoderFactory _encoderFactory;
    private readonly IAudioCapture _audioCapture;
    private readonly IInputCapture? _inputCapture;
    private readonly IInputSerializer? _inputSerializer;
    private readonly IEventBus _eventBus;
    private readonly IConfigFacade _configFacade;
    private readonly ILogger<RecordingRuntime> _logger;
    private readonly IGpuMemoryProbe? _gpuMemory;

    private IFrameSubscription? _subscription;
    private IEncoder2? _encoder;
    private EffectiveRecordingOptions? _options;
    private RecordingPaths? _paths;
    private CancellationTokenSource? _pumpCts;
    private Task? _pump;
    private Task? _inputPump;
    private FileStream? _inputSidecar;
    private bool _inputStarted;
    private bool _audioStarted;
    private GpuMemoryWatch? _gpuWatch;
    private ICaptureCountersSource? _captureCounters;
    private CaptureCounters? _countersAtStart;
    private RecordingId _recordingId = new(Guid.NewGuid());
    private readonly Stopwatch _wall = new();
    /// <summary>
    /// 0 until StopAsync or DisposeAsync runs. It is swapped to 1 so that only the first of them
    /// proceeds.
    /// </summary>
    private int _stopped;

    private long _qpcFrequency;
    /// <summary>
    /// One frame period in QPC ticks. For example, a frequency of 10,000,000 at 60 fps gives
    /// 166,666 ticks per slot.
    /// </summary>
    private long _periodQpc;
    /// <summary>
    /// The QPC of the first frame, which is slot 0 of the timeline.
    /// </summary>
    private long _timelineStartQpc;
    /// <summary>
    /// The next free slot index: written frames plus requested repeats.
    /// </summary>
    private long _slotsWritten;
    private long _framesCaptured;
    private long _framesWritten;
    private long _framesDroppedLate;
    private long _framesCapturedHdr;
    private long _repeatsRequested;
    private string? _encoderFailure;

    public RecordingRuntime(
        IEncoderFactory encoderFactory,
        IAudioCapture audioCapture,
        IInputCapture? inputCapture,
        IInputSerializer? inputSerializer,
        IEventBus eventBus,
        IConfigFacade configFacade,
        ILogger<RecordingRuntime> logger,
        IGpuMemoryProbe? gpuMemory = null)
    {
        _encoderFactory = encoderFactory;
        _audioCapture = audioCapture;
        _inputCapture = inputCapture;
        _inputSerializer = inputSerializer;
        _eventBus = eventBus;
        _configFacade = configFacade;
        _logger = logger;
        _gpuMemory = gpuMemory;
    }

    public string? EncoderKind => _encoder?.EncoderKind;

    public string? EncoderFailure => Volatile.Read(ref _encoderFailure);

    public event Action<string>? EncoderFailed;

    public IInputCapture? InputCapture => _inputStarted ? _inputCapture : null;

    public async Task<RecordingPaths> StartAsync(
        EffectiveRecordingOptions options,
        IFrameBus frameBus,
        ISessionClock sessionClock,
        string gameName,
        MatchId matchId,
        string? gameModeId,
        CancellationToken ct,
        DateTimeOffset? referenceUtcOverride = null,
        long? referenceQpcOverride = null,
        nint captureTargetHwnd = 0,
        InputCaptureMode selectedInputMode = InputCaptureMode.Auto,
        ICaptureCountersSource? captureCounters = null)
    {
        // _options is set before anything else, so a second call throws even if the first one
        // failed and was torn down.
        if (_options is not null) throw new InvalidOperationException("A recording runtime starts once");
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ArgumentNullException.ThrowIfNull(frameBus);
        ArgumentNullException.ThrowIfNull(sessionClock);
        _captureCounters = captureCounters;
        _countersAtStart = captureCounters?.Snapshot();

        var storage = await _configFacade.GetStorageConfigAsync(ct).ConfigureAwait(false);
        _paths = RecordingFileNames.For(options.OutputPath ?? storage.RecordingsPath, storage.FileNamingPattern,
            storage.AutoOrganize, gameName, gameModeId, matchId.Value, DateTimeOffset.Now);
        Directory.CreateDirectory(Path.GetDirectoryName(_paths.TempPath)!);

        var fps = Math.Max(1, options.Fps);
        _qpcFrequency = sessionClock.Frequency;
        // Integer division. Both fps and the period are kept at least 1, so SlotOf never divides
        // by zero.
        _periodQpc = Math.Max(1, _qpcFrequency / fps);
        _subscription = frameBus.Subscribe(FrameStreamKind.Encoder,
            new FrameStreamOptions(Capacity: 8, DropPolicy: DropPolicy.Reject, BlockOnFull: true, FramesPerSecond: fps));

        try
        {
            // The first frame fixes the encoder's width and height. It is released in the finally
            // block whether or not the encoder starts.
            var first = await ReadFirstFrameAsync(_subscription, ct).ConfigureAwait(false);
            try
            {
                await StartEncoderAsync(options, first.Frame.Width, first.Frame.Height, ct).ConfigureAwait(false);
                StampTimeBase(first.Frame, sessionClock, referenceUtcOverride, referenceQpcOverride);
                // A frame without a capture time starts the timeline at the clock's current
                // reading.
                _timelineStartQpc = first.Frame.CaptureQpc > 0 ? first.Frame.CaptureQpc : sessionClock.Ticks;
                await WriteAsync(first, ct).ConfigureAwait(false);
            }
            finally
            {
                first.Release();
            }

            // Audio starts only after the encoder exists, because it writes into that encoder.
            await _audioCapture.StartAsync(_encoder!, options, ct).ConfigureAwait(false);
            _audioStarted = true;

            if (options.Controller && _inputCapture is not null)
            {
                await StartInputAsync(captureTargetHwnd, sessionClock, selectedInputMode, ct).ConfigureAwait(false);
            }

            if (_gpuMemory is not null) _gpuWatch = GpuMemoryWatch.Start(_gpuMemory, _logger);
            _wall.Start();
            _pumpCts = new CancellationTokenSource();
            // The pump gets its own token source, not ct, so the start caller's token cannot stop
            // a running recording; only StopPumpAsync cancels it.
            _pump = Task.Run(() => PumpAsync(_subscription, _pumpCts.Token), CancellationToken.None);
            _logger.LogInformation("Recording runtime started: {Encoder} {Fps} fps -> {Temp}", EncoderKind, fps, _paths.TempPath);
            return _paths;
        }
        catch
        {
            // Any failure after subscribing undoes whatever was started, then rethrows the
            // original exception.
            await TeardownAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    private static async Task<RefCountedFrame> ReadFirstFrameAsync(IFrameSubscription subscription, CancellationToken ct)
    {
        // The linked token tells a timeout apart from cancellation by the caller. The caller's
        // cancellation propagates; a timeout, or a stream that ends with no frame, becomes an
        // InvalidOperationException.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(FirstFrameTimeout);
        try
        {
            await foreach (var frame in subscription.ReadAll(timeout.Token).ConfigureAwait(false))
            {
                // Returns the first frame unreleased; releasing it is the caller's job.
                return frame;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }
        throw new InvalidOperationException($"No captured frame arrived within {FirstFrameTimeout.TotalSeconds:F0} s");
    }

    private async Task StartEncoderAsync(EffectiveRecordingOptions options, int width, int height, CancellationToken ct)
    {
        // Only encoders that implement IEncoder2 can be used here; anything else fails the start.
        var encoder = _encoderFactory.Create() as IEncoder2
                      ?? throw new EncoderUnavailableException("The encoder factory returned an encoder without sidecar hosting");
        try
        {
            await encoder.StartAsync(options, _paths!.TempPath, width, height, ct).ConfigureAwait(false);
        }
        catch (NvencUnavailableException ex)
        {
            _logger.LogWarning(ex, "Native NVENC could not start - recording with the ffmpeg encoder");
            await encoder.DisposeAsync().ConfigureAwait(false);
            encoder = _encoderFactory.CreateFallback() as IEncoder2
                      ?? throw new EncoderUnavailableException("The fallback encoder has no sidecar hosting", ex);
            await encoder.StartAsync(options, _paths!.TempPath, width, height, ct).ConfigureAwait(false);
        }
        // Handlers are attached only to the encoder that actually started, and TeardownAsync
        // detaches them.
        encoder.Failed += OnEncoderFailed;
        encoder.Degraded += OnEncoderDegraded;
        _encoder = encoder;
    }

    /// <summary>t=0 of the video: the first frame's capture instant, on both the QPC and the UTC axis.</summary>
    private void StampTimeBase(CapturedFrame first, ISessionClock clock, DateTimeOffset? referenceUtc, long? referenceQpc)
    {
        long videoQpc, utcTicks;
        // With reference overrides and a first-frame QPC, the UTC start is the reference UTC plus
        // the QPC distance from the reference, converted to the tick unit of UtcTicks. Otherwise
        // VideoTimeBase.Resolve derives both from the current clock and warns when the frame was
        // stale.
        if (referenceUtc is { } refUtc && referenceQpc is { } refQpc && first.CaptureQpc > 0)
        {
            videoQpc = first.CaptureQpc;
            utcTicks = refUtc.UtcTicks + TimeUnits.QpcToHns(first.CaptureQpc - refQpc, clock.Frequency);
        }
        else
        {
            var stamp = VideoTimeBase.Resolve(first.CaptureQpc, clock.Ticks, DateTime.UtcNow.Ticks, clock.Frequency);
            if (stamp.IsStale)
                _logger.LogWarning("The first frame was {Age:F0} ms old when it was written", stamp.AgeMs);
            videoQpc = stamp.VideoQpc;
            utcTicks = stamp.UtcTicks;
        }
        _encoder!.StampTimeBase(utcTicks, videoQpc);
    }

    private async Task StartInputAsync(nint hwnd, ISessionClock clock, InputCaptureMode mode, CancellationToken ct)
    {
        try
        {
            await _inputCapture!.StartAsync(_recordingId, hwnd, clock, mode, ct).ConfigureAwait(false);
            // Set before the sidecar is opened, so if opening the file fails, StopInputAsync still
            // stops the input capture.
            _inputStarted = true;
            if (_inputSerializer is not null)
            {
                _inputSidecar = new FileStream(RecordingSidecarPaths.For(_paths!.TempPath).ControllerPath,
                    FileMode.Create, FileAccess.Write, FileShare.Read);
                // The input pump has its own task and no token, so it keeps writing until the
                // capture's event stream ends after StopAsync.
                _inputPump = Task.Run(() => PumpInputAsync(_inputCapture, _inputSerializer, _inputSidecar), CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The recording goes on without input.
            _logger.LogWarning(ex, "Input capture could not start; recording without controller input");
        }
    }

    private async Task PumpInputAsync(IInputCapture input, IInputSerializer serializer, Stream output)
    {
        try
        {
            // CancellationToken.None lets the pump drain every queued event and flush the
            // serializer after the capture stops. A failure only logs, so the recording itself
            // goes on.
            await foreach (var evt in input.ReadAllAsync(CancellationToken.None).ConfigureAwait(false))
            {
                await serializer.WriteAsync(evt, output, CancellationToken.None).ConfigureAwait(false);
            }
            await serializer.FlushAsync(output, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Writing the controller input failed");
        }
    }

    private async Task PumpAsync(IFrameSubscription subscription, CancellationToken ct)
    {
        var reader = subscription.Reader;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Each wait gets a fresh 250 ms deadline linked to the pump token. Only the
                // deadline, not a stop, is handled as an idle tick.
                using var tick = CancellationTokenSource.CreateLinkedTokenSource(ct);
                tick.CancelAfter(IdleTick);
                bool more;
                try
                {
                    more = await reader.WaitToReadAsync(tick.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // No frame for a while (game minimized, capture stalled): keep the timeline moving.
                    FillTo(Stopwatch.GetTimestamp());
                    continue;
                }
                // false means the subscription's stream has completed, so the pump ends.
                if (!more) break;
                // Drains every frame that is already queued before waiting again. Each frame is
                // released after it is written, even if the write throws.
                while (reader.TryRead(out var frame))
                {
                    // Counted as ReadAll counts, so the stream's depth (live stats) stays the queued frames.
                    (subscription as FrameBus.FrameSubscription)?.IncrementDequeued();
                    try
                    {
                        await WriteAsync(frame, ct).ConfigureAwait(false);
                    }
                    finally
                    {
                        frame.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other exception ends the pump and is reported as an encoder failure, so
            // EncoderFailure and EncoderFailed show it.
            OnEncoderFailed($"the frame pump stopped: {ex.Message}");
        }
    }

    /// <summary>
    /// Places one frame on the timeline: the frame takes the slot its capture time falls in; slots
    /// skipped since the last one written repeat the previous picture; a frame whose slot is
    /// already written is dropped.
    /// </summary>
    private async Task WriteAsync(RefCountedFrame frame, CancellationToken ct)
    {
        // Every frame counts as captured, including those dropped as late below.
        Interlocked.Increment(ref _framesCaptured);
        if (frame.Frame.SourceHdr) Interlocked.Increment(ref _framesCapturedHdr);
        var encoder = _encoder!;
        var slot = SlotOf(frame.Frame.CaptureQpc);
        var written = Interlocked.Read(ref _slotsWritten);
        // Checks are skipped while nothing is written yet, so the first frame always goes out.
        // Example: with written=4, a frame in slot 2 is dropped as late; a frame in slot 7 asks
        // for 3 repeats, moves written to 7, is written, and leaves written at 8.
        if (written > 0 && slot < written)
        {
            Interlocked.Increment(ref _framesDroppedLate);
            return;
        }
        if (written > 0 && slot > written)
        {
            // The gap is clamped to int for the encoder API; the counters still grow by the same
            // amount.
            var gap = (int)Math.Min(slot - written, int.MaxValue);
            encoder.RequestTimelineRepeats(gap);
            Interlocked.Add(ref _repeatsRequested, gap);
            Interlocked.Add(ref _slotsWritten, gap);
        }
        await encoder.WriteVideoAsync(frame, ct).ConfigureAwait(false);
        encoder.OnFrameAccepted();
        Interlocked.Increment(ref _framesWritten);
        Interlocked.Increment(ref _slotsWritten);
    }

    private long SlotOf(long captureQpc)
    {
        var qpc = captureQpc > 0 ? captureQpc : Stopwatch.GetTimestamp();
        // A frame without a capture time is placed by the current timestamp. Times before the
        // start are clamped to slot 0. Example: at 166,666 ticks per slot, 500,000 ticks after the
        // start is slot 3.
        return Math.Max(0, (qpc - _timelineStartQpc) / _periodQpc);
    }

    /// <summary>Repeats the last picture up to the slot before <paramref name="nowQpc"/>.</summary>
    private void FillTo(long nowQpc)
    {
        var due = SlotOf(nowQpc);
        var written = Interlocked.Read(ref _slotsWritten);
        // Repeats are added only after the first real frame and only when time has moved past the
        // next free slot; otherwise there is no picture to repeat or nothing is due.
        if (written == 0 || due <= written) return;
        var gap = (int)Math.Min(due - written, int.MaxValue);
        _encoder?.RequestTimelineRepeats(gap);
        Interlocked.Add(ref _repeatsRequested, gap);
        Interlocked.Add(ref _slotsWritten, gap);
    }

    private void OnEncoderFailed(string reason)
    {
        // Keeps only the first reason as EncoderFailure, but every failure still raises
        // EncoderFailed.
        Interlocked.CompareExchange(ref _encoderFailure, reason, null);
        EncoderFailed?.Invoke(reason);
    }

    private void OnEncoderDegraded(string reason)
    {
        _logger.LogWarning("Encoder degraded: {Reason}", reason);
        // Published without awaiting, so the encoder's callback is not held up by the event bus.
        _ = _eventBus.PublishAsync(new RuntimeEncoderDegradedEvent(reason, DateTimeOffset.UtcNow));
    }

    public RecordingLiveStats GetLiveStats()
    {
        // Effective fps counts real frames only, not repeats, over the wall time since the pump
        // started. Queue fill is depth over capacity, for example 4 of 8 gives 0.5.
        var elapsed = _wall.Elapsed.TotalSeconds;
        var written = Interlocked.Read(ref _framesWritten);
        var metrics = _subscription?.GetMetrics();
        return new RecordingLiveStats(
            Interlocked.Read(ref _framesCaptured),
            Interlocked.Read(ref _framesDroppedLate),
            elapsed > 0 ? written / elapsed : 0,
            metrics?.Depth ?? 0,
            metrics is { Capacity: > 0 } m ? (double)m.Depth / m.Capacity : 0);
    }

    public async Task<RecordingStopResult> StopAsync(CancellationToken ct)
    {
        // Throws on a second stop, after DisposeAsync, or before StartAsync got as far as setting
        // paths and options.
        if (Interlocked.Exchange(ref _stopped, 1) != 0 || _paths is null || _options is null)
            throw new InvalidOperationException("The recording runtime is not running");

        // The timeline runs to the stop: the last picture is held up to now.
        FillTo(Stopwatch.GetTimestamp());
        // The pump is stopped before the encoder, so no frame is written into an encoder that is
        // stopping.
        await StopPumpAsync().ConfigureAwait(false);
        _wall.Stop();

        var controllerPath = await StopInputAsync(ct).ConfigureAwait(false);
        if (_audioStarted)
        {
            await _audioCapture.StopAsync(ct).ConfigureAwait(false);
            _audioStarted = false;
        }

        var encoder = _encoder!;
        await encoder.StopAsync(ct).ConfigureAwait(false);
        _gpuWatch?.Stop();

        var file = new FileInfo(_paths.TempPath);
        var playable = encoder.IsOutputValid();
        var stats = BuildStats(encoder);
        _logger.LogInformation(
            "Recording runtime stopped: {Written} frames written ({Repeats} repeats, {Late} late drops) in {Seconds:F1} s, {Bytes} bytes",
            _framesWritten, _repeatsRequested, _framesDroppedLate, _wall.Elapsed.TotalSeconds, file.Exists ? file.Length : 0);
        // The temp path is both the final path and the only segment. Attempted frames are real
        // frames plus repeats, clamped to int.
        return new RecordingStopResult(
            FinalPath: _paths.TempPath,
            SegmentPaths: [_paths.TempPath],
            TotalBytesWritten: file.Exists ? file.Length : 0,
            FramesAttempted: (int)Math.Min(int.MaxValue, Interlocked.Read(ref _framesWritten) + Interlocked.Read(ref _repeatsRequested)),
            FramesDropped: Interlocked.Read(ref _framesDroppedLate),
            ControllerSidecarPath: controllerPath,
            VideoStats: stats,
            VideoPlayable: playable,
            VideoFailure: playable ? null : EncoderFailure ?? $"the encoder exited with {encoder.GetExitCode()?.ToString() ?? "no exit code"}");
    }

    private RecordingVideoStats BuildStats(IEncoder2 encoder)
    {
        var options = _options!;
        var pipeline = encoder.PipelineStats;
        CaptureCounters? counters = null;
        // Capture counters are reported as the change since start when a start snapshot exists,
        // and as the raw totals otherwise.
        if (_captureCounters?.Snapshot() is { } now)
            counters = _countersAtStart is { } start ? now.Since(start) : now;
        return new RecordingVideoStats(
            ConfiguredFps: options.Fps,
            Codec: options.CodecFamily,
            EncoderKind: encoder.EncoderKind,
            Resolution: options.Resolution,
            Quality: options.Quality,
            FramesCaptured: Interlocked.Read(ref _framesCaptured),
            FramesWritten: Interlocked.Read(ref _framesWritten) + Interlocked.Read(ref _repeatsRequested),
            FramesDuplicated: Interlocked.Read(ref _repeatsRequested),
            FramesDroppedLate: Interlocked.Read(ref _framesDroppedLate),
            FramesDroppedStall: 0,
            EncoderRepeats: encoder.TimelineRepeatsTotal,
            EncoderRepeatsDropped: encoder.TimelineRepeatsDroppedTotal,
            WallSeconds: _wall.Elapsed.TotalSeconds,
            SteadyFramesWritten: Interlocked.Read(ref _framesWritten),
            SteadyFramesDuplicated: Interlocked.Read(ref _repeatsRequested),
            SteadyFramesDroppedLate: Interlocked.Read(ref _framesDroppedLate),
            EncoderSlowLocks: pipeline?.SlowLocks ?? 0,
            EncoderRingFullTicks: pipeline?.RingFullTicks ?? 0,
            EncodeLatencyAvgMs: pipeline?.EncodeLatencyAvgMs ?? 0,
            EncodeLatencyMaxMs: pipeline?.EncodeLatencyMaxMs ?? 0,
            EncoderReadbackDeferred: pipeline?.ReadbackDeferred ?? 0,
            EncoderDeviceLockMaxMs: pipeline?.DeviceLockMaxMs ?? 0,
            FramesCapturedHdr: Interlocked.Read(ref _framesCapturedHdr),
            GpuBudgetMinMb: _gpuWatch?.BudgetMinMb ?? 0,
            GpuUsageMaxMb: _gpuWatch?.UsageMaxMb ?? 0,
            GpuOverBudgetSamples: _gpuWatch?.OverBudgetSamples ?? 0,
            EncoderLockWaitAvgMs: pipeline?.LockWaitAvgMs ?? 0,
            Capture: counters);
    }

    private async Task StopPumpAsync()
    {
        if (_pumpCts is null || _pump is null) return;
        _pumpCts.Cancel();
        // Waits up to PumpJoinTimeout for the pump to stop. If it does not, that is logged and
        // published, and the subscription is disposed anyway.
        if (await Task.WhenAny(_pump, Task.Delay(PumpJoinTimeout)).ConfigureAwait(false) != _pump)
        {
            _logger.LogWarning("The frame pump did not stop within {Timeout}", PumpJoinTimeout);
            await _eventBus.PublishAsync(new RecordingPumpJoinTimedOutEvent(_recordingId, "frames", PumpJoinTimeout, DateTimeOffset.UtcNow))
                .ConfigureAwait(false);
        }
        _subscription?.Dispose();
        _subscription = null;
    }

    private async Task<string?> StopInputAsync(CancellationToken ct)
    {
        // Clearing the flag first makes a second call return null at once, and it makes the
        // InputCapture property null.
        if (!_inputStarted) return null;
        _inputStarted = false;
        try
        {
            await _inputCapture!.StopAsync(ct).ConfigureAwait(false);
            if (_inputPump is not null) await _inputPump.WaitAsync(PumpJoinTimeout, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Stopping the input capture failed");
        }
        // A null sidecar, meaning there was no serializer or the file failed to open, gives no
        // controller path in the result.
        if (_inputSidecar is null) return null;
        var path = _inputSidecar.Name;
        await _inputSidecar.DisposeAsync().ConfigureAwait(false);
        _inputSidecar = null;
        return path;
    }

    private async Task TeardownAsync(CancellationToken ct)
    {
        // Each step is guarded on its own, so a failure in one still lets the later steps release
        // their parts.
        try { await StopPumpAsync().ConfigureAwait(false); } catch (Exception ex) { _logger.LogDebug(ex, "Stopping the frame pump failed"); }
        _subscription?.Dispose();
        _subscription = null;
        try { await StopInputAsync(ct).ConfigureAwait(false); } catch (Exception ex) { _logger.LogDebug(ex, "Stopping input failed"); }
        if (_audioStarted)
        {
            _audioStarted = false;
            try { await _audioCapture.StopAsync(ct).ConfigureAwait(false); } catch (Exception ex) { _logger.LogDebug(ex, "Stopping audio failed"); }
        }
        _gpuWatch?.Dispose();
        _gpuWatch = null;
        if (_encoder is { } encoder)
        {
            // The field is cleared and the handlers are detached before disposal, so a late Failed
            // or Degraded callback does not reach this runtime.
            _encoder = null;
            encoder.Failed -= OnEncoderFailed;
            encoder.Degraded -= OnEncoderDegraded;
            await encoder.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Marks the runtime stopped first, so a StopAsync after disposal throws instead of using
        // released parts.
        Interlocked.Exchange(ref _stopped, 1);
        await TeardownAsync(CancellationToken.None).ConfigureAwait(false);
        _pumpCts?.Dispose();
        _pumpCts = null;
    }
}

/// <summary>
/// Where a recording's files go: the temp video under <c>temp/</c> of the recordings folder (named
/// <c>.partial.mp4</c>, which the scanners leave out), and the final video named by the storage
/// setting's pattern, in a per-game folder when auto-organize is on.
/// </summary>
internal static class RecordingFileNames
{
    /// <summary>
    /// Example: the default pattern with mode "Team Deathmatch" gives
    /// {game}_Team_Deathmatch_{date}_{time}. The temp file is that name plus .partial.mp4 under
    /// root/temp, and the final file is that name plus .mp4 in root, or in root/game when
    /// auto-organize is on.
    /// </summary>
    public static RecordingPaths For(string recordingsRoot, string? pattern, bool autoOrganize, string gameName,
        string? mode, Guid matchId, DateTimeOffset startedLocal)
    {
        var root = string.IsNullOrWhiteSpace(recordingsRoot) ? AppPaths.DefaultRecordingsRoot : recordingsRoot;
        // The game's canonical id (cod-bo7), one part of the name: finalization splits the name on '_' and puts the
        // game, map and mode in front of its parts after the first.
        var game = Sanitize(GameIdCanonicalizer.Canonicalize(gameName), "game");
        var name = (string.IsNullOrWhiteSpace(pattern) ? "{game}_{mode}_{date}_{time}" : pattern)
            .Replace("{game}", game)
            .Replace("{mode}", Sanitize(mode, "match"))
            .Replace("{date}", startedLocal.ToString("yyyy-MM-dd"))
            .Replace("{time}", startedLocal.ToString("HH-mm-ss"))
            .Replace("{timestamp}", startedLocal.ToString("yyyyMMdd_HHmmss"))
            .Replace("{match}", matchId.ToString("N")[..8]);
        // The whole name is sanitized after substitution, so a '/' or ':' in a custom pattern
        // becomes '_' and never makes a subfolder.
        name = Sanitize(name, "recording");
        var finalDirectory = autoOrganize ? Path.Combine(root, game) : root;
        return new RecordingPaths(
            TempPath: Path.Combine(root, "temp", name + ".partial.mp4"),
            FinalPath: Unique(Path.Combine(finalDirectory, name + ".mp4")));
    }

    /// <summary>
    /// Invalid file name characters and whitespace become '_', then leading and trailing '_' and
    /// '.' are trimmed. " a b " becomes "a_b". A value that ends up empty, such as "..", gives the
    /// fallback.
    /// </summary>
    private static string Sanitize(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        var cleaned = new string(value.Trim().Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
        return cleaned.Trim('_', '.') is { Length: > 0 } ok ? ok : fallback;
    }

    /// <summary>
    /// Picks a name that does not yet exist by adding _2, _3 and so on: if game_x.mp4 exists,
    /// game_x_2.mp4 is tried next. The candidates always end in .mp4.
    /// </summary>
    private static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        var stem = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path));
        for (var i = 2; ; i++)
        {
            var candidate = $"{stem}_{i}.mp4";
            if (!File.Exists(candidate)) return candidate;
        }
    }
}
