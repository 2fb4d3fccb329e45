/*
 * Captures loopback audio from a render device through NAudio's WASAPI loopback capture, converts
 * every callback's data to 48 kHz stereo 16-bit PCM, and delivers it either to an FFmpeg encoder's
 * named pipe or to an in-process channel of timestamped chunks. In the pipe path, StartAsync with
 * a sidecar host feeds OnDataAvailable into a BufferedWaveProvider. A producer loop then cuts that
 * buffer into 3840-byte (20 ms) pooled packets on a bounded channel, and a consumer loop writes
 * them to the current pipe on a 20 ms cadence. The encoder's pipe events publish or swap the pipe
 * reference under _pipeLock, priming a fresh pipe with silence first, while device events debounce
 * and restart capture on the default render device. The session-clock StartAsync instead routes
 * data through OnDataAvailableLegacy into an unbounded chunk channel drained by ReadAllAsync.
 */
using System.Buffers;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using System.Threading;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Captures system audio via WASAPI loopback and streams it to FFmpeg via named pipe.
/// Uses NAudio for reliable WASAPI loopback capture with minimal code.
/// </summary>
public sealed class WasapiAudioCapture : IAudioCapture, IAsyncDisposable, IDisposable
{
    private readonly ILogger<WasapiAudioCapture> _logger;
    private readonly IAudioDeviceManager _deviceManager;

    /// <summary>
    /// Set on the first real pipe write; until then the consumer resets its pacing baseline on that
    /// write, so deadlines count from the first audio rather than from loop start.
    /// </summary>
    private DateTimeOffset? _firstWriteTime;
    /// <summary>
    /// Null until a device is found, and replaced wholesale by RestartCaptureAsync when the device
    /// changes.
    /// </summary>
    private WasapiLoopbackCapture? _capture;
    private FFmpegEncoder? _encoder;
    /// <summary>
    /// The stream the consumer writes to. It is assigned only under _pipeLock (pipe ready,
    /// rotation, stop, write failure), and null means the consumer keeps its 20 ms cadence without
    /// reading any packets.
    /// </summary>
    private Stream? _audioPipe;
    private volatile bool _stopping; // Set during shutdown to suppress expected pipe exceptions

    /// <summary>
    /// 48 kHz stereo 16-bit FIFO filled by OnDataAvailable; each BuildProcessingChain call replaces
    /// it, so any audio still buffered at a restart is dropped.
    /// </summary>
    private BufferedWaveProvider? _bufferedProvider;
    /// <summary>
    /// Holds the same object BuildProcessingChain returns, i.e. the buffered provider, and is what
    /// the producer loop and the legacy handler read from.
    /// </summary>
    private IWaveProvider? _pcm16Provider;
    private CancellationTokenSource? _captureCts;
    private Task? _writerTask;

    private readonly byte[] _writeBuffer = new byte[4096]; // 1024 frames * 2 channels * 2 bytes

    /// <summary>
    /// Device format fields are copied from the mix format by StartAsync or UseDeviceFormat and
    /// must be set before OnDataAvailable runs, since the conversion indexes the raw buffer with
    /// them.
    /// </summary>
    private int _deviceChannels;
    private int _deviceSampleRate;
    private int _deviceBitsPerSample;
    private bool _isFloatFormat;
    /// <summary>
    /// Speaker mask used to choose which two interleaved device channels become left and right; it
    /// is zero only while being resolved.
    /// </summary>
    private uint _channelMask;
    /// <summary>
    /// Zero-based indices of the left and right channels inside one interleaved device frame; every
    /// other device channel is discarded by the conversion.
    /// </summary>
    private int _flChannelIndex;
    private int _frChannelIndex;
    /// <summary>
    /// Measured in source frames relative to the start of the current callback's buffer; at the end
    /// of each callback the buffer's frame count is subtracted, so a fractional remainder carries
    /// into the next buffer.
    /// </summary>
    private double _resamplePhase; // Fractional position in source audio for phase-aware resampling

    /// <summary>
    /// Invoked at most once, with the first hardware QPC position obtained; it must be registered
    /// before capture starts to be seen.
    /// </summary>
    private Action<long>? _onFirstPacketQpc;
    /// <summary>
    /// Start instant of the pipe-path capture, used to size the silence priming when the pipe
    /// arrives later.
    /// </summary>
    private long _startTime100ns;
    /// <summary>
    /// Carries 3840-byte pooled packets from ProducerLoopAsync to ConsumerLoopAsync; each queued
    /// packet owns its rented buffer until the consumer returns it.
    /// </summary>
    private Channel<AudioPacket>? _packetChannel;
    private Task? _consumerTask;
    private readonly byte[] _silenceBuffer = new byte[4096];
    /// <summary>
    /// Serializes every assignment of _audioPipe; the consumer reads the field without the lock
    /// through Volatile.Read and compares references before clearing it.
    /// </summary>
    private readonly object _pipeLock = new();
    /// <summary>
    /// Restarted before each first-packet write so its elapsed milliseconds measure one pipe write.
    /// </summary>
    private readonly Stopwatch _writeLatencyWatch = new();
    private long _bytesWritten;
    /// <summary>
    /// Incremented when the buffered byte count grows by less than the bytes just added, which
    /// OnDataAvailable treats as data discarded by the full 4 MB buffer.
    /// </summary>
    private long _overflowCount;
    /// <summary>
    /// Counts only silence the consumer injects, in 20 ms steps; priming silence is not included.
    /// </summary>
    private long _silenceInsertedMs;
    private int _deviceRestartCount;
    private int _pipeRebindCount;
    private long _lastDataTime100ns;

    /// <summary>
    /// Once set, OnDataAvailable stops querying the hardware position on later callbacks.
    /// </summary>
    private long? _firstPacketQpc;

    /// <summary>
    /// Statistics fields below are only accumulated by the loops and reported in the StopAsync
    /// summary.
    /// </summary>
    private long _channelDropCount;
    private long _maxWriteLatencyMs;
    private long _totalBatchWrites;
    private long _totalBatchedPackets;
    private int _maxBatchSize;
    private int _maxChannelDepth;

    /// <summary>
    /// Target format: one frame is 2 channels times 2 bytes, so 20 ms at 48 kHz is 960 frames times
    /// 4 bytes, the 3840-byte packet size used throughout.
    /// </summary>
    private const int TargetSampleRate = 48000;
    private const int TargetChannels = 2;
    private const int BytesPerSample = 2;

    /// <summary>
    /// Circular store of the most recent 256 write latencies in milliseconds, sorted into a copy
    /// for percentile reports.
    /// </summary>
    private readonly long[] _latencyRing = new long[LatencyRingSize];

    private const int LatencyRingSize = 256;
    private int _latencyRingIndex;
    private int _latencyRingCount;
    private int _writesSinceLastReport;
    /// <summary>
    /// Backpressure state with hysteresis: entered on a write above 60 ms, left only after 8
    /// consecutive writes under 10 ms; it only affects logging.
    /// </summary>
    private bool _backpressured;
    private int _okStreak;

    /// <summary>
    /// Ensures the pacing baseline is reset only once, on the first real audio write.
    /// </summary>
    private bool _hasPacedBaseline;
    /// <summary>
    /// Shared by both device-event handlers; each new event cancels the pending delay of the
    /// previous one, so only the last event of a burst restarts capture.
    /// </summary>
    private CancellationTokenSource? _deviceChangeDebouncer;
    /// <summary>
    /// The literal "default" means follow the system default render device; any other value is a
    /// specific device ID that device-change handling will not replace unless it disappears.
    /// </summary>
    private string? _deviceId; // Track the device ID we're currently capturing from

    // Renderer contract: legacy capture publishes to a channel for process-time writing
    private Channel<AudioChunk>? _audioChannel;
    /// <summary>
    /// Supplies the tick value stamped on each chunk in the session-clock mode.
    /// </summary>
    private ISessionClock? _sessionClock;

    /// <summary>
    /// Source of the monotonic 100 ns timestamps used for start time, gaps and priming delay.
    /// </summary>
    private readonly IClock _clock;

    /// <summary>
    /// No capture starts here; one of the StartAsync overloads opens the device.
    /// </summary>
    public WasapiAudioCapture(ILogger<WasapiAudioCapture> logger,
        IAudioDeviceManager deviceManager,
        IClock clock)
    {
        _logger = logger;
        _deviceManager = deviceManager;
        _clock = clock;
        _lastDataTime100ns = clock.MonotonicTimestamp100ns;
    }

    /// <summary>
    /// Must be called before the first data callback to receive the hardware QPC of the first
    /// packet.
    /// </summary>
    public void SetFirstPacketQpcCallback(Action<long> callback)
    {
        _onFirstPacketQpc = callback;
    }

    /// <summary>
    /// Pipe-path start. Pipe events are subscribed before the device lookup, so a pipe is still
    /// primed and published when no device exists; in that case the method returns before starting
    /// the producer and consumer loops. Device failures are logged and rethrown.
    /// </summary>
    public async Task StartAsync(IRecordingSidecarHost host, EffectiveRecordingOptions options, CancellationToken ct)
    {
        _logger.LogInformation("Starting WASAPI audio capture");

        // Accept the sidecar host but only FFmpeg supports this feature
        _encoder = host as FFmpegEncoder;
        // Any host other than FFmpegEncoder is rejected here, before any event or device state is
        // touched.
        if (_encoder == null)
        {
            throw new NotSupportedException("WasapiAudioCapture requires the FFmpeg encoder host");
        }
        // Linked to the caller's token so either the caller or StopAsync cancels both loops.
        _captureCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Read later by OnAudioPipeReadyCoreAsync: for example, a pipe ready 350 ms after this
        // instant yields 450 ms of priming.
        _startTime100ns = _clock.MonotonicTimestamp100ns;

        // CRITICAL: Subscribe to AudioPipeReady and AudioPipeRotated events even if capture device fails
        // This ensures the named pipe stream is available even when no audio device is present
        _logger.LogInformation("[audio] Subscribing to AudioPipeReady and AudioPipeRotated events");
        _encoder.AudioPipeReady += OnAudioPipeReady;
        _encoder.AudioPipeRotated += OnAudioPipeRotated;
        _logger.LogInformation("[audio] Event subscriptions complete");

        try
        {
            // Get the audio device ID from options, default to "default" for legacy behavior
            _deviceId = options?.AudioDeviceId;
            // Null, empty or whitespace IDs all fall back to following the default device.
            if (string.IsNullOrWhiteSpace(_deviceId))
            {
                _deviceId = "default";
            }

            // Get the audio device based on the specified device ID
            MMDevice? device;
            // The "default" sentinel picks the current default render device; anything else is
            // looked up by ID and may return null.
            if (_deviceId == "default")
            {
                device = await _deviceManager.GetDefaultRenderDeviceAsync(ct);
            }
            else
            {
                device = await _deviceManager.GetDeviceByIdAsync(_deviceId, ct);
            }
            if (device == null)
            {
                _logger.LogWarning("No audio device found (requested: {DeviceId}), audio capture disabled", _deviceId);
                return;
            }

            _logger.LogInformation("Using audio device: {DeviceName} ({DeviceId}, tracking as: {TrackedId})", device.FriendlyName, device.ID, _deviceId);

            // The loopback capture reports the device's shared-mode mix format, which is read
            // before recording starts to set up the conversion.
            _capture = new WasapiLoopbackCapture(device);
            var deviceFormat = _capture.WaveFormat;

            _deviceChannels = deviceFormat.Channels;
            _deviceSampleRate = deviceFormat.SampleRate;
            _deviceBitsPerSample = deviceFormat.BitsPerSample;
            _isFloatFormat = deviceFormat.Encoding == WaveFormatEncoding.IeeeFloat;

            _channelMask = 0;
            // The channel mask is read by reflection on the field name; any failure, or a non-int
            // value, leaves it at zero so the count-based table below applies.
            if (deviceFormat is WaveFormatExtensible extensible)
            {
                try
                {
                    var chMaskProp = typeof(WaveFormatExtensible).GetField("dwChannelMask",
                        BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (chMaskProp != null)
                    {
                        var value = chMaskProp.GetValue(extensible);
                        if (value is int intValue)
                        {
                            _channelMask = (uint)intValue;
                        }
                    }
                }
                catch
                {
                    _channelMask = 0;
                }
            }

            // When no mask was found, a fixed mask is chosen from the channel count; counts other
            // than 1, 2, 6 and 8 use the same mask as stereo.
            if (_channelMask == 0)
            {
                _channelMask = _deviceChannels switch
                {
                    1 => 0x00000004,
                    2 => 0x00000003,
                    6 => 0x0000003F,
                    8 => 0x0000063F,
                    _ => 0x00000003
                };
            }

            (_flChannelIndex, _frChannelIndex) = AudioHelpers.PickStereoFromMask(_channelMask, _deviceChannels);

            _logger.LogInformation("[audio.format] native={Rate}Hz {Ch}ch {Bits}bit tag=0x{Tag:X} extensible={Ext} float={Float}",
                _deviceSampleRate, _deviceChannels, _deviceBitsPerSample, (int)deviceFormat.Encoding,
                deviceFormat is WaveFormatExtensible, _isFloatFormat);

            _logger.LogInformation("[audio.mask] dwChannelMask=0x{Mask:X}, chosen FL={FL} FR={FR}",
                _channelMask, _flChannelIndex, _frChannelIndex);

            // Endpoint mute and volume are only logged for diagnosis; failure to read them does
            // not stop capture.
            try
            {
                if (device.AudioEndpointVolume != null)
                {
                    var muted = device.AudioEndpointVolume.Mute;
                    var volume = device.AudioEndpointVolume.MasterVolumeLevelScalar;
                    _logger.LogInformation("[audio.endpoint] mute={Muted} vol={Vol:P0}", muted, volume);
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to read endpoint volume (non-fatal)");
            }

            // Conversion to the target format happens in OnDataAvailable, so the chain is only the
            // buffered target-format FIFO.
            _pcm16Provider = BuildProcessingChain(deviceFormat);
            _logger.LogInformation("[audio.plumb] packetizerSource={Type}",
                _pcm16Provider?.GetType().Name ?? "null");

            _logger.LogInformation("Effective output format: {SampleRate}Hz, {Channels} channels, {BitsPerSample} bits",
                TargetSampleRate, TargetChannels, BytesPerSample * 8);

            // Subscribe to device change events
            _deviceManager.DefaultDeviceChanged += OnDefaultDeviceChanged;
            // Both device events share the debouncer and can restart capture while the loops keep
            // running.
            _deviceManager.DeviceStateChanged += OnDeviceStateChanged;

            // The handler is attached before StartRecording so the first captured buffer is not
            // missed.
            _capture.DataAvailable += OnDataAvailable;

            _capture.StartRecording();
            _lastDataTime100ns = _clock.MonotonicTimestamp100ns;

            // Created after StartRecording because OnDataAvailable writes only to the buffered
            // provider; the channel holds at most 32 packets, about 640 ms, and when full the
            // oldest queued packet makes room for the new one.
            _packetChannel = Channel.CreateBounded<AudioPacket>(new BoundedChannelOptions(32)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false
            });

            // Both loops run on thread-pool tasks under the same linked token and are awaited by
            // StopAsync.
            _writerTask = Task.Run(() => ProducerLoopAsync(_captureCts.Token), _captureCts.Token);
            _consumerTask = Task.Run(() => ConsumerLoopAsync(_captureCts.Token), _captureCts.Token);

            _logger.LogInformation("Audio capture started successfully (producer/consumer pattern)");
        }
        catch (COMException comEx)
        {
            // COM failures get a readable description of the HRESULT before being rethrown to the
            // caller.
            var errorDescription = ClassifyWasapiError(comEx.HResult);
            _logger.LogError(comEx, "Failed to start audio capture: {ErrorDescription}", errorDescription);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start audio capture");
            throw;
        }
    }

    /// <summary>
    /// Older entry point: wraps the encoder as the host and supplies a fixed options record, then
    /// follows the same path as the main StartAsync.
    /// </summary>
    public Task StartAsync(FFmpegEncoder encoder, CancellationToken ct)
    {
        // Legacy signature for backward compat - use EffectiveRecordingOptions with defaults
        return StartAsync(encoder, new EffectiveRecordingOptions("1920x1080", 30, false, false, "ffmpeg", "h264", "High", true, null, null, null, null, 1.0f, 1.0f, 1.0f, null, false, null), ct);
    }

    /// <summary>
    /// Teardown order matters: pipe events are detached first so no new pipe gets published, the
    /// pipe is cleared, loops are cancelled and channels completed, then up to 5 s is given to the
    /// loops before the device is stopped. Errors are logged, not thrown.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        _logger.LogInformation("Stopping audio capture");
        _stopping = true;

        try
        {
            if (_encoder != null)
            {
                _encoder.AudioPipeReady -= OnAudioPipeReady;
                _encoder.AudioPipeRotated -= OnAudioPipeRotated;
                _encoder = null;
            }

            // Clearing under the lock makes the consumer fall into its idle branch on its next
            // iteration.
            lock (_pipeLock)
            {
                _audioPipe = null;
            }

            // Cancellation ends the loops' delays and the consumer's pending WaitToReadAsync.
            _captureCts?.Cancel();
            _packetChannel?.Writer.Complete();
            // Completing the chunk channel ends a ReadAllAsync enumeration once it has drained.
            _audioChannel?.Writer.TryComplete();

            var pendingTasks = new List<Task>();
            if (_writerTask != null)
            {
                pendingTasks.Add(_writerTask);
            }
            if (_consumerTask != null)
            {
                pendingTasks.Add(_consumerTask);
            }

            // A timeout only logs a warning; shutdown continues to stop the device.
            if (pendingTasks.Count > 0)
            {
                try
                {
                    await Task.WhenAll(pendingTasks).WaitAsync(TimeSpan.FromSeconds(5), ct);
                }
                catch (TimeoutException)
                {
                    _logger.LogWarning("Audio tasks did not complete in time");
                }
            }

            // The device is stopped only after the loops have ended or timed out, so the producer
            // is not reading a buffer whose device is gone mid-read.
            if (_capture != null)
            {
                _capture.StopRecording();
                _capture.DataAvailable -= OnDataAvailable;
                _capture.Dispose();
                _capture = null;
            }

            if (_deviceManager != null)
            {
                _deviceManager.DefaultDeviceChanged -= OnDefaultDeviceChanged;
                _deviceManager.DeviceStateChanged -= OnDeviceStateChanged;
            }

            // Ratio of batched packets to batch writes, guarded to 0 when nothing was written.
            var avgBatch = _totalBatchWrites > 0 ? (double)_totalBatchedPackets / _totalBatchWrites : 0d;
            _logger.LogInformation("Audio capture stopped. Stats: BytesWritten={Bytes}, Overflows={Overflows}, Underruns={Underruns}, SilenceMs={SilenceMs}, ChannelDrops={ChannelDrops}, MaxLatency={MaxLatency}ms, DeviceRestarts={Restarts}, PipeRebinds={Rebinds}, BatchWrites={BatchWrites}, AvgBatch={AvgBatch:F1}, MaxBatch={MaxBatch}, MaxChannelDepth={MaxChannelDepth}",
                _bytesWritten, _overflowCount, 0, _silenceInsertedMs, _channelDropCount, _maxWriteLatencyMs,
                _deviceRestartCount, _pipeRebindCount, _totalBatchWrites, avgBatch, _maxBatchSize, _maxChannelDepth);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping audio capture");
        }
    }

    /// <summary>
    /// Creates a fresh 4 MB FIFO in the target format, which holds 4194304 / 192000, about 21.8 s,
    /// of audio; overflowing input is discarded instead of throwing. Each call replaces
    /// _bufferedProvider, so callers must also update _pcm16Provider.
    /// </summary>
    private NAudio.Wave.IWaveProvider BuildProcessingChain(NAudio.Wave.WaveFormat deviceFormat)
    {
        var targetFormat = new NAudio.Wave.WaveFormat(TargetSampleRate, 16, TargetChannels);
        _bufferedProvider = new NAudio.Wave.BufferedWaveProvider(targetFormat)
        {
            BufferLength = 4 * 1024 * 1024, // 4 MB
            DiscardOnBufferOverflow = true
        };

        return _bufferedProvider;
    }

    /// <summary>
    /// Reads NAudio's private capture-client field by reflection and, when it is an
    /// IAudioCaptureClient whose GetBuffer returns 0 with frames available, releases those frames
    /// and returns the reported QPC position. Any missing field, other type or exception yields
    /// null.
    /// </summary>
    private long? TryGetHardwareQpcPosition()
    {
        try
        {
            if (_capture == null) return null;

            var captureClientField = _capture.GetType().GetField("captureClient",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (captureClientField == null) return null;

            var captureClient = captureClientField.GetValue(_capture);
            if (captureClient == null) return null;

            if (captureClient is WasapiInterop.IAudioCaptureClient cc)
            {
                if (cc.GetBuffer(out nint _, out var framesAvailable, out var _, out var _, out var qpcPosition) == 0 && framesAvailable > 0)
                {
                    cc.ReleaseBuffer(framesAvailable);
                    return qpcPosition;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract hardware QPC position from NAudio");
        }

        return null;
    }

    /// <summary>
    /// Converts one device buffer to target frames: for each output frame it takes the left and
    /// right channels of the source frame at the integer part of the resample phase, converts the
    /// sample width, and appends the pair to the buffered provider. Exceptions are logged and the
    /// buffer is dropped.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Empty callbacks and callbacks before the buffer exists are ignored without touching the
        // phase.
        if (e.BytesRecorded <= 0 || _bufferedProvider == null) return;

        // The hardware position is tried on every callback until one succeeds; only that success
        // fires the callback.
        if (!_firstPacketQpc.HasValue)
        {
            var hardwareQpc = TryGetHardwareQpcPosition();
            if (hardwareQpc.HasValue)
            {
                _firstPacketQpc = hardwareQpc;
                _onFirstPacketQpc?.Invoke(hardwareQpc.Value);
                _logger.LogInformation("[audio.capture] First packet hardware QPC: {Qpc}", hardwareQpc.Value);
            }
        }

        try
        {
            var deviceBuffer = e.Buffer.AsSpan(0, e.BytesRecorded);
            // Device frames in this buffer: for example 3528 bytes of 2-channel 32-bit float is
            // 3528 / (4 * 2) = 441 frames.
            var bytesPerDeviceSample = _deviceBitsPerSample / 8;
            var deviceSampleCount = e.BytesRecorded / (bytesPerDeviceSample * _deviceChannels);

            // Phase-aware downmix: track fractional position across OnDataAvailable calls
            // to prevent 44.1kHz→48kHz drift from silently padding/dropping samples at seams.
            var resampleRatio = (double)TargetSampleRate / _deviceSampleRate;
            // Output frames are rounded up from the ratio, so the buffer can hold every frame
            // whose source position falls in this buffer. For example, 441 frames at 44100 Hz
            // gives a ratio of about 1.0884 and 441 * 1.0884 = 480 frames, so maxSamples is 480 *
            // 2 * 2 = 1920 bytes.
            var expectedFrames = (int)Math.Ceiling(deviceSampleCount * resampleRatio);
            var maxSamples = expectedFrames * TargetChannels * BytesPerSample;
            // The pool may hand back a larger array; only the first maxSamples bytes are used, and
            // the array is returned in the finally block.
            var rentedBuffer = ArrayPool<byte>.Shared.Rent(maxSamples);

            try
            {
                var downmixedData = MemoryMarshal.Cast<byte, short>(rentedBuffer.AsSpan(0, maxSamples));
                int writeIndex = 0;

                // Each output frame advances the phase by 1 / ratio source frames; at 44.1 kHz
                // that step is 0.91875, so output frames 0, 1, 2 read source frames 0, 0 and 1.
                for (int outFrame = 0; outFrame < expectedFrames; outFrame++)
                {
                    // Map output frame to source frame via resample phase
                    int sourceFrame = (int)_resamplePhase;
                    // Once the phase passes the last source frame, the remaining output frames
                    // wait for the next callback, where the carried phase continues.
                    if (sourceFrame >= deviceSampleCount) break;
                    _resamplePhase += 1.0 / resampleRatio;

                    short leftSample;
                    short rightSample;

                    if (_isFloatFormat)
                    {
                        // The raw bytes are reinterpreted in place as floats; an index past the
                        // end yields 0 rather than reading out of range.
                        var floatSamples = MemoryMarshal.Cast<byte, float>(deviceBuffer);
                        int idx = sourceFrame * _deviceChannels;
                        var leftFloat = idx + _flChannelIndex < floatSamples.Length ? floatSamples[idx + _flChannelIndex] : 0f;
                        var rightFloat = idx + _frChannelIndex < floatSamples.Length ? floatSamples[idx + _frChannelIndex] : 0f;
                        // Floats are scaled by 32767 and clamped, so 0.5f becomes 16383 and
                        // anything beyond plus or minus 1.0 saturates.
                        leftSample = (short)Math.Clamp((int)(leftFloat * 32767f), -32768, 32767);
                        rightSample = (short)Math.Clamp((int)(rightFloat * 32767f), -32768, 32767);
                    }
                    else if (bytesPerDeviceSample == 4)
                    {
                        var intSamples = MemoryMarshal.Cast<byte, int>(deviceBuffer);
                        int idx = sourceFrame * _deviceChannels;
                        var leftInt = idx + _flChannelIndex < intSamples.Length ? intSamples[idx + _flChannelIndex] : 0;
                        var rightInt = idx + _frChannelIndex < intSamples.Length ? intSamples[idx + _frChannelIndex] : 0;
                        // An arithmetic shift keeps the top 16 bits, so 0x12345678 becomes 0x1234
                        // and negative samples stay negative.
                        leftSample = (short)(leftInt >> 16);
                        rightSample = (short)(rightInt >> 16);
                    }
                    else if (bytesPerDeviceSample == 2)
                    {
                        var shortSamples = MemoryMarshal.Cast<byte, short>(deviceBuffer);
                        int idx = sourceFrame * _deviceChannels;
                        leftSample = idx + _flChannelIndex < shortSamples.Length ? shortSamples[idx + _flChannelIndex] : (short)0;
                        rightSample = idx + _frChannelIndex < shortSamples.Length ? shortSamples[idx + _frChannelIndex] : (short)0;
                    }
                    else
                    {
                        // Sample widths other than float, 32-bit and 16-bit integer produce silent
                        // frames while still advancing the phase.
                        leftSample = 0;
                        rightSample = 0;
                    }

                    // Output is interleaved left then right, one short each per frame.
                    downmixedData[writeIndex * TargetChannels] = leftSample;
                    downmixedData[writeIndex * TargetChannels + 1] = rightSample;
                    writeIndex++;
                }

                // Carry the position past this buffer into the next callback
                _resamplePhase -= deviceSampleCount;

                // Bytes actually produced this callback, which can be fewer than maxSamples when
                // the phase ran out first.
                var outputBytes = writeIndex * TargetChannels * BytesPerSample;
                if (outputBytes > 0)
                {
                    var beforeBytes = _bufferedProvider.BufferedBytes;
                    _bufferedProvider.AddSamples(rentedBuffer, 0, outputBytes);
                    // If the buffered count grew by less than what was added, the difference is
                    // taken as discarded input.
                    if (_bufferedProvider.BufferedBytes < beforeBytes + outputBytes)
                    {
                        _overflowCount++;
                        // Logs the 1st, 10th and every 50th overflow to keep a sustained overflow
                        // from flooding the log.
                        if (_overflowCount == 1 || _overflowCount == 10 || _overflowCount == 50 || _overflowCount % 50 == 0)
                        {
                            _logger.LogWarning("Audio buffer overflow detected. Count: {Count}", _overflowCount);
                        }
                    }

                    _lastDataTime100ns = _clock.MonotonicTimestamp100ns;

                    // DEBUG PRODUCER RMS
                    var prodRms = AudioHelpers.Rms16(rentedBuffer.AsSpan(0, outputBytes));
                    // Debug-only average of per-callback RMS, reset every 50 callbacks.
                    _producerRmsAccum += prodRms;
                    if (++_producerRmsFrames % 50 == 0)
                    {
                        var avgRms = _producerRmsAccum / 50.0f;
                        _logger.LogDebug("[audio.producer.rms] avgRms={Rms:F1} over 50 packets", avgRms);
                        _producerRmsAccum = 0;
                    }
                }
            }
            finally
            {
                // Returned even when conversion throws, so the pool is not drained by failing
                // callbacks.
                ArrayPool<byte>.Shared.Return(rentedBuffer);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in custom downmix");
        }
    }

    /// <summary>
    /// Waits until at least one 3840-byte packet is buffered, reads exactly that much into a pooled
    /// array and posts it to the bounded channel. Ownership of the array passes to the channel and
    /// then the consumer; every path that does not queue it returns it here.
    /// </summary>
    private async Task ProducerLoopAsync(CancellationToken ct)
    {
        _logger.LogDebug("Audio producer loop started");
        Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        _logger.LogDebug("[audio.producer] Thread priority set to AboveNormal");
        int packetIndex = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // A null provider means no chain has been built yet, so the loop idles in 10 ms
                // steps.
                if (_pcm16Provider != null)
                {
                    if (_bufferedProvider != null)
                    {
                        var bufferedBytes = _bufferedProvider.BufferedBytes;
                        // Gating on 3840 buffered bytes means the read below normally returns a
                        // full packet of real audio instead of padding.
                        if (bufferedBytes < 3840)
                        {
                            await Task.Delay(5, ct);
                            continue;
                        }
                    }

                    // Rented size may exceed 3840; the packet records 3840 as its length.
                    var buffer = ArrayPool<byte>.Shared.Rent(3840);
                    var bytesRead = _pcm16Provider.Read(buffer, 0, 3840);

                    if (bytesRead == 3840)
                    {
                        // DEBUG PACKETIZER RMS
                        if (++packetIndex % 500 == 0)
                        {
                            var pktRms = AudioHelpers.Rms16(buffer.AsSpan(0, 3840));
                            _logger.LogDebug("[audio.packetizer.rms] avgRms={Rms:F1} at packet {Index}", pktRms, packetIndex);
                        }

                        var packet = new AudioPacket(buffer, 3840);
                        // When the packet is not queued its buffer is returned here, since no
                        // consumer will ever see it.
                        if (!_packetChannel!.Writer.TryWrite(packet))
                        {
                            ArrayPool<byte>.Shared.Return(buffer);
                            _channelDropCount++;
                            // Logs the 1st, 11th, 21st and so on drop.
                            if (_channelDropCount % 10 == 1)
                            {
                                _logger.LogWarning("Audio channel full, dropping packets. Count: {Count}", _channelDropCount);
                            }
                        }
                        _lastDataTime100ns = _clock.MonotonicTimestamp100ns;
                    }
                    else if (bytesRead > 0)
                    {
                        // Partial read: at device seams (restart/format change) the pipe may return
                        // fewer bytes than expected. Wait a few ms to accumulate more before padding.
                        _logger.LogTrace("[audio.packetizer] Partial read {Bytes}/{Expected}, waiting", bytesRead, 3840);
                        ArrayPool<byte>.Shared.Return(buffer);
                        await Task.Delay(1, ct);
                        continue;
                    }
                    else
                    {
                        // A zero-byte read returns the buffer and backs off 5 ms.
                        ArrayPool<byte>.Shared.Return(buffer);
                        await Task.Delay(5, ct);
                    }
                }
                else
                {
                    await Task.Delay(10, ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is the normal way this loop ends.
            _logger.LogDebug("Audio producer loop cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in audio producer loop");
        }
    }

    // RMS debug accumulators
    private float _producerRmsAccum;
    /// <summary>
    /// These accumulators feed only debug RMS logs and have no effect on the audio.
    /// </summary>
    private int _producerRmsFrames;
    private float _consumerRmsAccum;
    private int _consumerRmsFrames;

    /// <summary>
    /// Writes one packet per 20 ms slot to the current pipe, plus up to three extra when the
    /// channel is backlogged, and otherwise may inject 20 ms of silence. Pacing uses Stopwatch
    /// deadlines with drift carry-over; the thread is raised to Highest and registered with MMCSS
    /// for the loop's lifetime. Pipe write failures clear the pipe reference if unchanged and retry
    /// after 50 ms.
    /// </summary>
    private async Task ConsumerLoopAsync(CancellationToken ct)
    {
        _logger.LogDebug("Audio consumer loop started with real-time 20ms pacing");
        // Zeroed 3840 bytes, exactly one 20 ms block of S16LE stereo silence.
        var fixedSilenceBuffer = new byte[3840];
        // 120 ms expressed in 100 ns units, 1,200,000.
        var silenceThreshold100ns = TimeUnits.Ms100ns(120); // Inject silence after 120ms without data
        var lastWriteTime100ns = _clock.MonotonicTimestamp100ns;

        // Fixed cadence pacing loop with drift compensation
        var pacingWatch = Stopwatch.StartNew();
        // The first deadline is now, so the first iteration does not sleep before trying to read.
        var nextDeadlineTicks = pacingWatch.ElapsedTicks;
        // 20ms period expressed in Stopwatch ticks
        var ticksPerPeriod = Stopwatch.Frequency * 20L / 1000L;
        // Accumulates overrun time from late iterations, later repaid by shortening sleeps.
        var driftTicks = 0L;

        // MMCSS: Elevate thread to "Pro Audio" scheduling class for reliable 20ms cadence
        nint mmcssHandle = IntPtr.Zero;
        int taskIndex = 0;
        try
        {
            Thread.CurrentThread.Priority = ThreadPriority.Highest;
            // The returned handle is reverted in the finally block; a zero handle means the thread
            // was not registered and the loop still runs.
            mmcssHandle = MMCSS.AvSetMmThreadCharacteristics("Pro Audio", out taskIndex);
            if (mmcssHandle != IntPtr.Zero)
            {
                _logger.LogInformation("[audio] MMCSS real-time scheduling enabled (task={Task})", taskIndex);
            }
            else
            {
                _logger.LogWarning("[audio] Failed to enable MMCSS scheduling (error={Error})", Marshal.GetLastWin32Error());
            }

            var frameIndex = 0;

            while (!ct.IsCancellationRequested)
            {
                // Volatile read for pipe snapshot - prevents caching stale pipe reference
                var pipeRef = Volatile.Read(ref _audioPipe);
                // Without a pipe the loop keeps its cadence but reads nothing, so the producer
                // keeps filling the bounded channel and its oldest packets are displaced.
                if (pipeRef == null)
                {
                    // No pipe ready: wait for next 20ms slot without writing
                    var nowTicks = pacingWatch.ElapsedTicks;
                    var remainingTicks = nextDeadlineTicks - nowTicks;
                    if (remainingTicks > 0)
                    {
                        // Remaining time is truncated to whole milliseconds; under 1 ms no delay
                        // is taken.
                        var remainMs = (int)(remainingTicks * 1000 / Stopwatch.Frequency);
                        if (remainMs > 0)
                            await Task.Delay(remainMs, ct);
                    }
                    nextDeadlineTicks += ticksPerPeriod;
                    continue;
                }

                // Depth is sampled before this slot's read and drives both the catch-up budget and
                // the logs.
                var channelDepth = _packetChannel!.Reader.Count;

                if (channelDepth > _maxChannelDepth)
                {
                    _maxChannelDepth = channelDepth;
                }

                byte[]? packetBuffer = null;
                var wrotePacket = false;

                try
                {
                    // Real-time batching: drain up to 4 packets when backlogged
                    var wroteThisFrame = false;
                    // Waits for a packet or for the channel to complete; the else branch runs when
                    // nothing was read.
                    if (await _packetChannel.Reader.WaitToReadAsync(ct) && _packetChannel.Reader.TryRead(out var packet))
                    {
                        packetBuffer = packet.Buffer;
                        // Measures only the first packet's write, which is what latency stats and
                        // backpressure are based on.
                        _writeLatencyWatch.Restart();

                        // DEBUG CONSUMER RMS
                        var conRms = AudioHelpers.Rms16(packetBuffer.AsSpan(0, 3840));
                        _consumerRmsAccum += conRms;
                        if (++_consumerRmsFrames % 50 == 0)
                        {
                            var avgRms = _consumerRmsAccum / 50.0f;
                            _logger.LogDebug("[audio.consumer.rms] avgRms={Rms:F1} over 50 frames", avgRms);
                            _consumerRmsAccum = 0;
                        }

                        // Writes exactly 3840 bytes even when the rented array is larger.
                        await pipeRef.WriteAsync(packetBuffer.AsMemory(0, 3840), ct);
                        _bytesWritten += 3840;
                        wrotePacket = true;
                        wroteThisFrame = true;

                        // Track batching stats
                        _totalBatchWrites++;
                        _totalBatchedPackets++;
                        if (1 > _maxBatchSize)
                        {
                            _maxBatchSize = 1;
                        }

                        var writeLatencyMs = _writeLatencyWatch.ElapsedMilliseconds;
                        if (writeLatencyMs > _maxWriteLatencyMs)
                        {
                            _maxWriteLatencyMs = writeLatencyMs;
                        }

                        // Latency ring buffer
                        _latencyRing[_latencyRingIndex] = writeLatencyMs;
                        // The index wraps at 256 and the count stops at 256, so percentiles cover
                        // at most the latest 256 writes.
                        _latencyRingIndex = (_latencyRingIndex + 1) % LatencyRingSize;
                        if (_latencyRingCount < LatencyRingSize) _latencyRingCount++;
                        _writesSinceLastReport++;

                        // Backpressure tracking with hysteresis
                        if (writeLatencyMs > 60)
                        {
                            // A single write above 60 ms enters backpressure and clears any good
                            // streak.
                            if (!_backpressured)
                            {
                                _logger.LogDebug("[audio.backpressure] Entering backpressure mode (latency={Latency}ms)", writeLatencyMs);
                                _backpressured = true;
                                _okStreak = 0;
                            }
                        }
                        else if (_backpressured)
                        {
                            // Leaving needs 8 consecutive writes under 10 ms; for example 70 ms
                            // followed by seven 5 ms writes and one 15 ms write resets the streak
                            // to 0.
                            if (writeLatencyMs < 10)
                            {
                                _okStreak++;
                                if (_okStreak >= 8)
                                {
                                    _logger.LogDebug("[audio.backpressure] Exiting backpressure mode (okStreak={Streak})", _okStreak);
                                    _backpressured = false;
                                }
                            }
                            else
                            {
                                _okStreak = 0;
                            }
                        }

                        // PER-FRAME SUMMARY (sampled at 1/50)
                        if (frameIndex % 50 == 0)
                        {
                            // Logged every 50th slot, about once per second at the nominal
                            // cadence.
                            _logger.LogDebug("[audio.pace] frame={Frame}, source=data, channelDepth={Depth}, latency={Latency}ms, backpressured={BP}",
                                frameIndex, channelDepth, writeLatencyMs, _backpressured);
                        }

                        // SLO REPORT (every 200 writes)
                        if (_writesSinceLastReport >= 200)
                        {
                            // Use stackalloc or recycled array would be better here,
                            // but for a 200 sample report once in a while, a small array is okay.
                            // We use the ring buffer content.
                            var n = Math.Min(_latencyRingCount, LatencyRingSize);
                            // Sorting a copy leaves the ring in write order for the next window.
                            var temp = new long[n];
                            Array.Copy(_latencyRing, temp, n);
                            Array.Sort(temp);

                            // Nearest-rank percentile: with 256 samples and q = 0.95 the index is
                            // round(255 * 0.95) = 242.
                            static long pct(long[] a, double q) => a[(int)Math.Clamp(Math.Round((a.Length - 1) * q), 0, a.Length - 1)];

                            var p50 = pct(temp, 0.50);
                            var p95 = pct(temp, 0.95);
                            var p99 = pct(temp, 0.99);

                            _logger.LogDebug("[audio.stats] Write latency percentiles: p50={P50}ms, p95={P95}ms, p99={P99}ms, samples={Count}, maxChannelDepth={MaxDepth}",
                                p50, p95, p99, n, _maxChannelDepth);

                            if (n > 0)
                            {
                                // The overflow count is cumulative since start, so after any
                                // overflow each later report logs a violation.
                                if (p95 > 20 || _overflowCount > 0)
                                {
                                    _logger.LogWarning("[audio.slo] SLO VIOLATION: p95={P95}ms (target: <20ms), overflows={Overflows}",
                                        p95, _overflowCount);
                                }
                            }

                            _writesSinceLastReport = 0; // Reset counter (keep ring for next window)
                        }

                        if (writeLatencyMs > 50)
                        {
                            _logger.LogWarning("High audio write latency: {Latency}ms (channelDepth={Depth}, backpressured={BP})",
                                writeLatencyMs, channelDepth, _backpressured);
                        }

                        // First audio write: the pacing deadline restarts one period from now and
                        // earlier drift is cleared, so time spent waiting for data is not treated
                        // as lag.
                        if (!_firstWriteTime.HasValue)
                        {
                            _firstWriteTime = DateTimeOffset.UtcNow;
                            _logger.LogInformation("[audio] First audio bytes written");

                            if (!_hasPacedBaseline && wroteThisFrame)
                            {
                                _hasPacedBaseline = true;
                                nextDeadlineTicks = pacingWatch.ElapsedTicks + ticksPerPeriod;
                                driftTicks = 0; // Reset drift accumulator
                            }
                        }

                        // The first packet's buffer goes back before the extra writes; nulling it
                        // stops the catch blocks from returning it a second time.
                        ArrayPool<byte>.Shared.Return(packetBuffer);
                        packetBuffer = null; // Prevent double-return in catch/finally

                        // Real-time catch-up: up to 3 extra packets when lagging
                        var extraBudget = Math.Min(channelDepth, 3);
                        // The budget is the earlier depth capped at 3; for example depth 5 gives 3
                        // extra packets, so 80 ms of audio goes out in one 20 ms slot.
                        while (extraBudget-- > 0 && _packetChannel.Reader.TryRead(out var extraPacket))
                        {
                            await pipeRef.WriteAsync(extraPacket.Buffer.AsMemory(0, 3840), ct);
                            _bytesWritten += 3840;
                            wrotePacket = true;
                            wroteThisFrame = true;
                            _totalBatchWrites++;
                            _totalBatchedPackets++;
                            ArrayPool<byte>.Shared.Return(extraPacket.Buffer);
                        }
                    }
                    else
                    {
                        // No packets available - insert silence if we've been silent too long
                        var now100ns = _clock.MonotonicTimestamp100ns;
                        // Gap since the last write of any kind, packet or silence.
                        var silenceDuration100ns = now100ns - lastWriteTime100ns;

                        // Each injection resets the gap timer, so a continuing gap gets one 20 ms
                        // block after each further 120 ms.
                        if (silenceDuration100ns > silenceThreshold100ns)
                        {
                            _logger.LogDebug("[audio.silence] Injecting 20ms silence (gap={Gap}ms, channelDepth={Depth})",
                                silenceDuration100ns / 10000, channelDepth);
                            await pipeRef.WriteAsync(fixedSilenceBuffer, ct);
                            _bytesWritten += 3840;
                            wrotePacket = true;
                            _silenceInsertedMs += 20;
                            lastWriteTime100ns = _clock.MonotonicTimestamp100ns;
                        }

                        // Backlog diag during pipeline gaps (reader not draining)
                        if (frameIndex % 50 == 0 && channelDepth > 0)
                        {
                            // A non-empty channel while nothing was read is logged once per 50
                            // slots.
                            _logger.LogWarning("[audio.pace] frame={Frame}, source=SKIP, depth={Depth} (reader not draining?)", frameIndex, channelDepth);
                        }
                    }

                    if (wrotePacket)
                    {
                        // Any write in this slot resets the gap timer used for silence injection.
                        lastWriteTime100ns = _clock.MonotonicTimestamp100ns;
                    }

                    // Advance deadline and compute drift
                    frameIndex++;
                    // Deadlines advance by exactly one period, so short stalls do not shift the
                    // cadence.
                    nextDeadlineTicks += ticksPerPeriod;

                    var nowTicks = pacingWatch.ElapsedTicks;
                    // Positive means the slot ended after its deadline; negative is time left to
                    // sleep.
                    var driftAmountTicks = nowTicks - nextDeadlineTicks;

                    if (driftAmountTicks > 0)
                    {
                        // We overran the deadline
                        driftTicks += driftAmountTicks;

                        // If drift is small, just accumulate and don't sleep
                        if (driftAmountTicks <= ticksPerPeriod * 2)
                        {
                            // Will catch up on next iteration due to drift accumulation
                        }
                        else
                        {
                            // Large overrun: drop accumulated drift and reset cadence
                            var dropMs = driftAmountTicks * 1000 / Stopwatch.Frequency;
                            // Only overruns of 10 ms or more are logged.
                            if (Math.Abs(dropMs) >= 10)
                            {
                                _logger.LogDebug("[audio.drift] Behind by {Ms}ms, dropping accumulated drift", dropMs);
                            }
                            // An overrun above two periods, e.g. 50 ms late against a 40 ms limit,
                            // abandons catch-up and restarts the cadence from now, skipping the
                            // sleep.
                            driftTicks = 0;
                            nextDeadlineTicks = nowTicks + ticksPerPeriod;
                            continue;
                        }
                    }
                    else
                    {
                        // We have time - sleep until next deadline
                        var sleepTicks = -driftAmountTicks;

                        // Try to catch up on drift accumulated from earlier overruns
                        if (driftTicks > 0)
                        {
                            // At most a quarter of the sleep repays earlier drift: with 16 ms to
                            // sleep and 10 ms owed, 4 ms is repaid, the loop sleeps 12 ms and 6 ms
                            // stays owed.
                            var catchUpTicks = Math.Min(driftTicks, sleepTicks / 4);
                            sleepTicks -= catchUpTicks;
                            driftTicks -= catchUpTicks;
                        }

                        if (sleepTicks > 0)
                        {
                            // Sleep is truncated to whole milliseconds, so sub-millisecond waits
                            // are skipped.
                            var sleepMs = (int)(sleepTicks * 1000 / Stopwatch.Frequency);
                            if (sleepMs > 0)
                                await Task.Delay(sleepMs, ct);
                        }
                    }
                }
                catch (IOException ioEx)
                {
                    // The first packet's buffer is returned only if it was not already returned
                    // before the failure.
                    if (packetBuffer != null) ArrayPool<byte>.Shared.Return(packetBuffer);

                    if (_stopping)
                        _logger.LogDebug(ioEx, "Pipe write failed during shutdown (expected)");
                    else
                        _logger.LogWarning(ioEx, "Pipe write failed, likely disconnected");

                    // Only null _audioPipe if it still points to the failing stream
                    lock (_pipeLock)
                    {
                        // A rotation may already have installed a new pipe; comparing references
                        // keeps that new pipe from being cleared by the old one's failure.
                        if (ReferenceEquals(_audioPipe, pipeRef))
                        {
                            _audioPipe = null;
                        }
                    }

                    // Backs off 50 ms before retrying.
                    await Task.Delay(50, ct);
                    continue;
                }
                catch (ObjectDisposedException disposedEx)
                {
                    if (packetBuffer != null) ArrayPool<byte>.Shared.Return(packetBuffer);

                    if (_stopping)
                        _logger.LogDebug(disposedEx, "Pipe disposed during shutdown (expected)");
                    else
                        _logger.LogWarning(disposedEx, "Pipe disposed during write (encoder stopped/rotated)");

                    // Only null _audioPipe if it still points to the disposed stream
                    lock (_pipeLock)
                    {
                        if (ReferenceEquals(_audioPipe, pipeRef))
                        {
                            _audioPipe = null;
                        }
                    }

                    await Task.Delay(50, ct);
                    continue;
                }
                catch (ChannelClosedException)
                {
                    // Exits the loop; the finally block still reverts the MMCSS registration.
                    if (packetBuffer != null) ArrayPool<byte>.Shared.Return(packetBuffer);
                    _logger.LogDebug("Audio channel closed, consumer loop exiting");
                    return;
                }

                // Prevent double-return on drain overlap
                packetBuffer = null;
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Audio consumer loop cancelled");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in audio consumer loop");
        }
        finally
        {
            // Revert MMCSS thread characteristics
            if (mmcssHandle != IntPtr.Zero)
            {
                // Undoes the registration made at loop start on the same thread handle.
                MMCSS.AvRevertMmThreadCharacteristics(mmcssHandle);
                _logger.LogDebug("[audio] MMCSS scheduling reverted");
            }
        }
    }

    /// <summary>
    /// Event callbacks are synchronous, so the async priming work is handed to SafeVoid.Run.
    /// </summary>
    private void OnAudioPipeReady(Stream pipeStream)
    {
        SafeVoid.Run(() => OnAudioPipeReadyCoreAsync(pipeStream), _logger, "OnAudioPipeReady");
    }

    /// <summary>
    /// Chooses a priming length, writes that much silence, then publishes the pipe. Audio-gated
    /// pacing uses 100 ms; otherwise priming is the delay since start plus 100 ms, clamped to 60 to
    /// 1000 ms. For example a pipe ready 350 ms after start gets 450 ms, written as 23 packets of
    /// 20 ms.
    /// </summary>
    private async Task OnAudioPipeReadyCoreAsync(Stream pipeStream)
    {
        try
        {
            int primingMs;

            // CRITICAL: Check if pacer is gating on audio FIRST to determine path
            if (_encoder is { DidPacerGateOnAudio: true })
            {
                // Pacer is gating on audio - start audio immediately with longer prime for protocol comfort
                primingMs = 100; // Longer prime in audio-gate case for muxer protocol comfort
                // The audio-gate case uses a fixed 100 ms, which PrimeAudioPipeAsync writes as 5
                // packets.
                _logger.LogInformation("[audio] Audio pipe ready (pacer gated on audio), priming with {Ms}ms for muxer comfort", primingMs);
            }
            else
            {
                // Use priming to match video startup time (normal case)
                var delayMs = (_clock.MonotonicTimestamp100ns - _startTime100ns) / 10000;
                // A pipe ready 2 s after start is clamped to 1000 ms, i.e. 50 silence packets.
                primingMs = (int)Math.Max(60, Math.Min(delayMs + 100, 1000));
                _logger.LogInformation("[audio] Audio pipe ready after {DelayMs}ms (video already started), priming with {PrimingMs}ms to compensate", delayMs, primingMs);
            }

            // Prime the pipe with silence to create breathing room for muxer processing
            await PrimeAudioPipeAsync(pipeStream, primingMs);

            // Publish the pipe reference after priming
            lock (_pipeLock)
            {
                // The consumer starts writing as soon as this reference is set, so no packet is
                // written while priming still writes to the same stream.
                _audioPipe = pipeStream;
            }

            // From here on the consumer writes real packets to this pipe.
            _logger.LogInformation("[audio] Pipe primed and ready for real-time audio");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error in OnAudioPipeReady");
        }
    }

    /// <summary>
    /// Unlike a fresh pipe, a rotated pipe gets no priming; the reference is swapped under the lock
    /// and the consumer writes to it from its next iteration. The previous stream is not closed
    /// here.
    /// </summary>
    private void OnAudioPipeRotated(Stream newPipeStream)
    {
        _logger.LogInformation("Rotating to new audio pipe stream");
        // Counted for the StopAsync summary.
        _pipeRebindCount++;

        // Immediately atomically swap the stream reference
        // The ConsumerLoop will pick up the new stream on its next iteration
        // This is a zero-downtime hand-off - no gap in audio writing
        lock (_pipeLock)
        {
            _audioPipe = newPipeStream;
        }

        _logger.LogInformation("Rotated to new audio pipe stream successfully");
    }

    /// <summary>
    /// Writes ceil(primingMs / 20) blocks of 3840 zero bytes back to back, then flushes. Failures
    /// are logged only, and the caller still publishes the pipe afterwards.
    /// </summary>
    private async Task PrimeAudioPipeAsync(Stream pipeStream, int primingMs)
    {
        try
        {
            // 20ms packets = 960 samples * 4 bytes per sample * 1 packet = 3840 bytes
            var primingPackets = (primingMs + 20 - 1) / 20; // Round up
            var samplesPerPacket = 960; // 20ms at 48kHz
            // 960 frames times 2 channels times 2 bytes gives the same 3840-byte packet the
            // consumer writes.
            var bytesPerPacket = samplesPerPacket * 2 * 2; // 4 bytes per sample (2 bytes per channel * 2 channels)

            // Create a buffer of silence (S16LE format)
            var silenceBuffer = new byte[bytesPerPacket];

            _logger.LogDebug("[audio.prime] Writing {Count} priming packets ({Ms}ms) of silence", primingPackets, primingPackets * 20);

            // Write priming packets back to back
            for (int i = 0; i < primingPackets; i++)
            {
                // The writes take no cancellation token, so priming runs to completion or failure.
                await pipeStream.WriteAsync(silenceBuffer, 0, silenceBuffer.Length);
                // Don't wait between packets - write them as fast as consumable
            }

            // Flushing pushes the silence through before real audio follows on the same stream.
            await pipeStream.FlushAsync();

            _logger.LogDebug("[audio.prime] Priming complete - wrote {Bytes} bytes ({Ms}ms)",
                bytesPerPacket * primingPackets, primingPackets * 20);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[audio.prime] Failed to prime audio pipe (non-fatal)");
        }
    }

    private void OnDefaultDeviceChanged(object? sender, DefaultDeviceChangedEventArgs e)
    {
        // Hands the async debounce work to SafeVoid.Run because the event handler itself is
        // synchronous.
        SafeVoid.Run(() => OnDefaultDeviceChangedCoreAsync(sender, e), _logger, "OnDefaultDeviceChanged");
    }

    /// <summary>
    /// Only render-device changes matter for loopback. After a 500 ms debounce, capture restarts on
    /// the new default only when tracking "default"; a specific device keeps running. The restart
    /// counter increments for each such event, including ones that are debounced away.
    /// </summary>
    private async Task OnDefaultDeviceChangedCoreAsync(object? sender, DefaultDeviceChangedEventArgs e)
    {
        if (e.DataFlow == DataFlow.Render) // Output device for loopback
        {
            _logger.LogInformation("Default audio device changed to: {DeviceId}", e.DeviceId);
            _deviceRestartCount++;

            // Cancel any pending debounce timer
            _deviceChangeDebouncer?.Cancel();
            // A new token per event, so an event arriving within 500 ms cancels this one's delay.
            _deviceChangeDebouncer = new CancellationTokenSource();

            try
            {
                // Cancellation of this delay by a newer event surfaces as TaskCanceledException
                // and is logged as debounced.
                await Task.Delay(500, _deviceChangeDebouncer.Token);

                // Only switch to the new default if we were already tracking "default"
                // If tracking a specific device ID, ignore default device changes
                if (_deviceId == null || _deviceId == "default")
                {
                    // The restart runs on this handler's continuation, alongside the producer and
                    // consumer loops.
                    _logger.LogInformation("Restarting capture with new default device");
                    await RestartCaptureAsync();
                }
                else
                {
                    // Reset timestamp to avoid false silence injection
                    _lastDataTime100ns = _clock.MonotonicTimestamp100ns - TimeUnits.Seconds100ns(1);
                }
            }
            catch (TaskCanceledException)
            {
                _logger.LogDebug("Device change debounced");
            }
        }
    }

    private void OnDeviceStateChanged(object? sender, DeviceStateChangedEventArgs e)
    {
        // Also handed to SafeVoid.Run, like the default-device handler.
        SafeVoid.Run(() => OnDeviceStateChangedCoreAsync(sender, e), _logger, "OnDeviceStateChanged");
    }

    /// <summary>
    /// When tracking "default", any device's removal counts as ours, and rebinding follows after a
    /// 1 s debounce; a specific device's removal only updates the timestamp. A device becoming
    /// active again is only logged and causes no restart.
    /// </summary>
    private async Task OnDeviceStateChangedCoreAsync(object? sender, DeviceStateChangedEventArgs e)
    {
        _logger.LogInformation("Device {DeviceId} state changed to: {State}", e.DeviceId, e.NewState);

        // Check if this is our tracked device (or if we're tracking default and this might be our default)
        var isOurDevice = _deviceId == null || _deviceId == "default" || _deviceId == e.DeviceId;

        if (isOurDevice && (e.NewState == DeviceState.NotPresent || e.NewState == DeviceState.Unplugged))
        {
            _logger.LogWarning("Current audio device unplugged, inserting silence");
            // Sets the data timestamp one second in the past, the same adjustment used on failed
            // restarts.
            _lastDataTime100ns = _clock.MonotonicTimestamp100ns - TimeUnits.Seconds100ns(1);

            // Only attempt rebind if we're not explicitly tracking a specific device
            if (_deviceId == null || _deviceId == "default")
            {
                // Shares the debouncer with default-device changes, so either event cancels the
                // other's pending restart.
                _deviceChangeDebouncer?.Cancel();
                _deviceChangeDebouncer = new CancellationTokenSource();
                try
                {
                    await Task.Delay(1000, _deviceChangeDebouncer.Token);
                    _logger.LogInformation("Attempting to rebind to new default device");
                    // Runs only if no newer device event cancelled the 1 s wait.
                    await RestartCaptureAsync();
                }
                catch (TaskCanceledException)
                {
                    _logger.LogDebug("Device rebind cancelled by another change");
                }
            }
        }
        else if (isOurDevice && e.NewState == DeviceState.Active)
        {
            _logger.LogInformation("Device became active, resuming normal operation");
        }
    }

    /// <summary>
    /// Stops and disposes the current capture, opens the current default render device, re-reads
    /// its format, builds a new buffer and starts recording with OnDataAvailable. A failure is
    /// logged and leaves capture stopped until the next device event.
    /// </summary>
    private async Task RestartCaptureAsync()
    {
        try
        {
            // The old capture is stopped before the new one starts, so two captures never feed the
            // buffer at once.
            _capture?.StopRecording();
            _capture?.Dispose();
            _capture = null;

            // Restart on the current default render device
            MMDevice? device = await _deviceManager.GetDefaultRenderDeviceAsync(System.Threading.CancellationToken.None);

            if (device == null)
            {
                _logger.LogWarning("No default audio device found after restart");
                return;
            }

            // Update _deviceId if we had to fall back to a different device
            if (_deviceId != "default" && _deviceId != device.ID)
            {
                _logger.LogInformation("Falling back to default device after {DeviceId} became unavailable", _deviceId);
                // Switching the tracked ID to "default" makes later default-device changes restart
                // capture as well.
                _deviceId = "default";
            }

            _capture = new WasapiLoopbackCapture(device);
            // The new device may differ in rate, width or channels, so the conversion fields are
            // refreshed before recording starts.
            UseDeviceFormat(_capture.WaveFormat);
            // A new buffer means audio still buffered from the old device is dropped.
            _pcm16Provider = BuildProcessingChain(_capture.WaveFormat);

            _capture.DataAvailable += OnDataAvailable;
            _capture.StartRecording();
            _lastDataTime100ns = _clock.MonotonicTimestamp100ns;

            _logger.LogInformation("Audio capture restarted with device: {DeviceName} (tracking as: {TrackedId})", device.FriendlyName, _deviceId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart audio capture");
            // A failed restart shifts the data timestamp back one second, the same as an unplug.
            _lastDataTime100ns = _clock.MonotonicTimestamp100ns - TimeUnits.Seconds100ns(1);
        }
    }

    /// <summary>
    /// Maps the listed WASAPI HRESULTs to messages for logs; any other code is formatted as eight
    /// hex digits, e.g. 0x88890001 becomes "WASAPI error 0x88890001".
    /// </summary>
    private static string ClassifyWasapiError(int hr)
    {
        return hr switch
        {
            unchecked((int)0x8889000A) => "Device in use (exclusive mode or busy). Try closing other audio applications or disable 'Allow applications to take exclusive control' in Windows sound settings.",
            unchecked((int)0x88890004) => "Device invalidated (changed/unplugged). Check audio device connections.",
            unchecked((int)0x88890008) => "Unsupported format. The audio device format may not be compatible.",
            unchecked((int)0x88890003) => "Device not ready. The audio device may be initializing.",
            unchecked((int)0x88890005) => "Buffer size error. Try adjusting audio buffer settings.",
            unchecked((int)0x88890007) => "Service not running. Windows Audio service may need to be restarted.",
            _ => $"WASAPI error 0x{hr:X8}"
        };
    }

    // IAudioCapture interface implementation for decoupled audio capture with clock integration

    public async Task StartAsync(ISessionClock clock, CancellationToken ct)
    {
        // Chunk-channel mode: no pipe, packets or producer and consumer loops are involved; chunks
        // come only from OnDataAvailableLegacy.
        _sessionClock = clock;
        // Unbounded, so writes never wait or drop; one writer (the capture callback) and one
        // reader (ReadAllAsync).
        _audioChannel = Channel.CreateUnbounded<AudioChunk>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });

        // Use legacy capture loop for integrated mode
        await StartLegacyCaptureAsync(ct);
    }

    /// <summary>
    /// Same teardown as the pipe path, without a cancellation token.
    /// </summary>
    public Task StopAsync()
    {
        return StopAsync(CancellationToken.None);
    }

    /// <summary>
    /// Yields chunks until the channel is completed by StopAsync or Dispose, or ct is cancelled;
    /// before the session-clock StartAsync creates the channel it ends at once with no items.
    /// </summary>
    public async IAsyncEnumerable<AudioChunk> ReadAllAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        if (_audioChannel != null)
        {
            await foreach (var chunk in _audioChannel.Reader.ReadAllAsync(ct))
            {
                yield return chunk;
            }
        }
    }

    // Private methods for integrated mode (per-process renderers)

    private async Task StartLegacyCaptureAsync(CancellationToken ct)
    {
        _logger.LogInformation("Starting WASAPI audio capture (legacy mode)");

        // Replaces any earlier linked source; StopAsync and Dispose cancel this one.
        _captureCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // This mode always uses the default render device and ignores any configured device
            // ID.
            var device = await _deviceManager.GetDefaultRenderDeviceAsync(ct);
            if (device == null)
            {
                _logger.LogWarning("No default audio device found, audio capture disabled");
                // With no device the chunk channel stays open and empty until StopAsync or Dispose
                // completes it.
                return;
            }

            _capture = new WasapiLoopbackCapture(device);
            UseDeviceFormat(_capture.WaveFormat);
            _pcm16Provider = BuildProcessingChain(_capture.WaveFormat);
            // OnDataAvailableLegacy runs the shared conversion first, then drains the buffer into
            // a chunk.
            _capture.DataAvailable += OnDataAvailableLegacy;

            _capture.StartRecording();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start audio capture (legacy mode)");
            throw;
        }
    }

    /// <summary>
    /// Takes up the rate, channel count, sample format and stereo pair of a device opened outside
    /// StartAsync, the same way StartAsync does, so OnDataAvailable converts that device's data.
    /// </summary>
    private void UseDeviceFormat(WaveFormat deviceFormat)
    {
        // Same fields and rules as StartAsync, so the shared conversion in OnDataAvailable indexes
        // the new device's buffers correctly.
        _deviceChannels = deviceFormat.Channels;
        _deviceSampleRate = deviceFormat.SampleRate;
        _deviceBitsPerSample = deviceFormat.BitsPerSample;
        _isFloatFormat = deviceFormat.Encoding == WaveFormatEncoding.IeeeFloat;
        // A mask that is missing, not an int or zero falls through to the same count-based table
        // StartAsync uses.
        _channelMask = deviceFormat is WaveFormatExtensible extensible
            && typeof(WaveFormatExtensible).GetField("dwChannelMask", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)?.GetValue(extensible) is int mask and not 0
            ? (uint)mask
            : _deviceChannels switch { 1 => 0x00000004, 2 => 0x00000003, 6 => 0x0000003F, 8 => 0x0000063F, _ => 0x00000003 };
        (_flChannelIndex, _frChannelIndex) = AudioHelpers.PickStereoFromMask(_channelMask, _deviceChannels);
    }

    /// <summary>
    /// Per device callback: converts into the buffered provider, then reads everything buffered as
    /// one chunk stamped with the session clock's ticks. Chunk sizes therefore follow callback
    /// sizes, and the timestamp is taken when the chunk is queued. Exceptions are logged and the
    /// chunk is lost.
    /// </summary>
    private void OnDataAvailableLegacy(object? sender, WaveInEventArgs e)
    {
        try
        {
            // Both are set by the session-clock StartAsync; without them callbacks are ignored.
            if (_audioChannel == null || _sessionClock == null) return;

            if (e.BytesRecorded > 0 && _bufferedProvider != null)
            {
                // The device data is converted into the 48 kHz stereo 16-bit buffer, as in the
                // pipe path.
                OnDataAvailable(sender, e);

                if (_pcm16Provider != null)
                {
                    // Only what is buffered is read, since the buffer pads a longer read with
                    // silence.
                    var tempBuffer = new byte[_bufferedProvider.BufferedBytes];
                    // Reading the exact buffered length keeps the chunk free of padding.
                    var bytesRead = _pcm16Provider.Read(tempBuffer, 0, tempBuffer.Length);

                    if (bytesRead > 0)
                    {
                        // A copy sized to bytesRead is what the chunk carries.
                        var chunk = new byte[bytesRead];
                        Array.Copy(tempBuffer, 0, chunk, 0, bytesRead);

                        // The tick value comes from the session clock at this moment, not from the
                        // device's capture position.
                        var audioChunk = new AudioChunk(chunk, _sessionClock.Ticks);
                        // CRITICAL 2: No silent packet drops; TryWrite on unbounded never fails.
                        _audioChannel.Writer.TryWrite(audioChunk);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing audio data (legacy mode)");
        }
    }

    /// <summary>
    /// Detaches encoder and device events, cancels the loops and any pending debounce, disposes the
    /// capture and completes the chunk channel. It does not wait for the loops, so callers that
    /// need them finished should await StopAsync first.
    /// </summary>
    public void Dispose()
    {
        // Unsubscribe from encoder events to prevent ObjectDisposedException
        if (_encoder != null)
        {
            _encoder.AudioPipeReady -= OnAudioPipeReady;
            _encoder.AudioPipeRotated -= OnAudioPipeRotated;
            _encoder = null;
        }

        // Unsubscribe from device events
        if (_deviceManager != null)
        {
            _deviceManager.DefaultDeviceChanged -= OnDefaultDeviceChanged;
            _deviceManager.DeviceStateChanged -= OnDeviceStateChanged;
        }

        // Cancelling before dispose lets the loops see the cancellation on their next check.
        _captureCts?.Cancel();
        _captureCts?.Dispose();
        _capture?.Dispose();
        // Completion lets a ReadAllAsync consumer finish once the remaining chunks are read.
        _audioChannel?.Writer.TryComplete();
        _deviceChangeDebouncer?.Cancel();
        _deviceChangeDebouncer?.Dispose();
    }

    /// <summary>
    /// All cleanup is synchronous, so this returns an already completed task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
