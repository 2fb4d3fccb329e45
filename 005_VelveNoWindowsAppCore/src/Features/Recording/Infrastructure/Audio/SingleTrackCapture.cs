using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Manages capture for a single audio source track with NO mixing logic.
/// Device audio is packetized, handed through a bounded channel and written to
/// a sidecar WAV; timestamped sources are placed on a QPC sample timeline.
/// </summary>
internal sealed class SingleTrackCapture : IDisposable
{
    /// <summary>
    /// Wait this long after start before anchoring a packetless track to the clock, so a slow first
    /// packet can still become the anchor.
    /// </summary>
    internal static readonly TimeSpan FirstPacketGrace = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Passed to the timeline assembler as its live-fill holdback.
    /// </summary>
    internal static readonly TimeSpan LiveFillHoldback = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Silence-only tracks have no packets to place, so the timeline loop can tick more slowly than
    /// the 10 ms it uses for captured tracks.
    /// </summary>
    internal static readonly TimeSpan SilenceOnlyTimelineTick = TimeSpan.FromMilliseconds(100);

    private readonly ILogger _logger;
    private readonly Shared.Application.Time.IClock _clock;
    private readonly string _trackName;
    private readonly float _volumeLevel;
    private readonly int? _processId;
    private readonly bool _deviceTimeline;
    /// <summary>
    /// Max count 1 turns repeated producer signals into a single pending wake-up, so a burst of
    /// callbacks cannot pile up permits.
    /// </summary>
    private readonly SemaphoreSlim _dataSignal = new(0, 1);
    private readonly IQpcClock _qpc;
    private WasapiLoopbackCapture? _loopbackCapture;
    private ProcessLoopbackCapture? _processLoopback;
    private WavFileWriter? _wavSink;
    private CancellationTokenSource? _cts;
    private Task? _writerTask;
    private Channel<AudioPacket>? _packetChannel;
    private Task? _consumerTask;
    private bool _silenceOnly;

    // Metrics
    private long _bytesWritten;
    private long _overflowCount;
    private long _silenceFramesWritten;
    private long _wavLoopPasses;
    /// <summary>
    /// UTC origin of the WAV's first frame. It is set once and never overwritten, so all tracks of
    /// a session can share the caller's start time.
    /// </summary>
    private long? _firstFrameUtcTicks;
    private long? _firstRealAudioUtcTicks;
    /// <summary>
    /// Stays null unless a hardware QPC or a timeline anchor provides it. It is never filled from a
    /// consumer-clock reading.
    /// </summary>
    private long? _firstRealAudioQpc;
    /// <summary>
    /// Frames already in the WAV before the first real audio. The timeline path resets this to 0
    /// because its first packet is the anchor.
    /// </summary>
    private long _wavHeadFrames;
    public TrackCaptureMode CaptureMode { get; private set; }
    public Exception? StartFailure { get; private set; }
    
    // Diagnostic counters for WAV loop
    internal long WavLoopPasses => Interlocked.Read(ref _wavLoopPasses);
    
    // Encoder for metadata saving
    private VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports.IRecordingSidecarHost? _encoder;
    
    // Fire-and-forget write of the anchor metadata file (see WavAnchorMetadata);
    // awaited best-effort at Stop so the file is complete before it is removed.
    private Task? _anchorWrite;

    // Parallel hardware QPC capture for the very first packet
    private HardwareQpcCapture? _hardwareQpcCapture;
    /// <summary>
    /// Cleared once its result is taken or given up, so the hardware anchor is decided only once.
    /// </summary>
    private Task<long>? _qpcCaptureTask;

    // Total audio frames actually packed into the .wav (16-bit stereo, 4 bytes
    // per frame), saved with the WAV metadata at stop.
    private long _totalSamples;

    // Final device format snapshots (for threads that don't have access to the proper device object directly)
    private int _deviceChannels;
    private int _deviceSampleRate;
    private int _deviceBitsPerSample;
    private bool _isFloatFormat;
    private uint _channelMask;
    private int _flChannelIndex;
    private int _frChannelIndex;

    // Per-source stereo packetizer, built from the device format.
    private DeviceAudioPacketizer? _packetizer;
    /// <summary>
    /// The WAV is always 48 kHz stereo 16-bit, so one frame is 4 bytes and 1 s is 192,000 bytes.
    /// </summary>
    private const int TargetSampleRate = 48000;
    private const int TargetChannels = 2;
    private const int BytesPerSample = 2; // 16-bit PCM
    
    // Pre-allocated buffer for per-frame accumulation to avoid GC pressure
    private byte[] _accum = new byte[8192];
    /// <summary>
    /// Count of valid bytes at the front of _accum. Bytes past it are stale.
    /// </summary>
    private int _accumLen;

    // ---------------------------------------------------------------
    // QPC-placed timeline assembly (process tracks and per-device desktop tracks)
    // ---------------------------------------------------------------

    // Timestamped packets go producer (OnDataAvailable) -> bounded channel -> the
    // single consumer task, which places them on the sample timeline by QPC.
    private Channel<TimedAudioPacket>? _timedChannel;
    /// <summary>
    /// Non-null only on the QPC-placement paths. Code below uses it as the switch between placement
    /// and back-to-back packing.
    /// </summary>
    private AudioTimelineAssembler? _timeline;
    private long _timedPacketsDropped;
    /// <summary>
    /// Zero means no stop yet. The first StopAsync sets it, and later calls leave it unchanged.
    /// </summary>
    private long _stopQpc;
    private long _timelineGapLogs;
    private ITimedAudioSource? _timedSource;

    // Per-packet converter from the device format for timed sources.
    private TimedDeviceAudioConverter? _converter;
    private TimedPcmSink? _placeConverted;

    // The QPC captured when this source was started, used to recognise a packet
    // that arrives before the timeline's clamped QPC anchor.
    private long _startQpc;

    public SingleTrackCapture(ILogger logger, Shared.Application.Time.IClock clock, string trackName, float volumeLevel, int? processId = null, bool deviceTimeline = false, IQpcClock? qpcClock = null)
    {
        _logger = logger;
        _clock = clock;
        _trackName = trackName;
        _volumeLevel = volumeLevel;
        _processId = processId;
        _deviceTimeline = deviceTimeline;
        _qpc = qpcClock ?? SystemQpcClock.Instance;
    }

    public async Task StartAsync(MMDevice device, long startTime100ns, Action<long>? onBytesWritten, CancellationToken ct, VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports.IRecordingSidecarHost encoder, long startTimeUtcTicks = 0, long startQpc = 0)
    {
        // The per-device timeline path sets up its own state and returns, so nothing below runs
        // for it.
        if (_deviceTimeline && device is not null)
        {
            await StartDeviceTimelineAsync(new WasapiDeviceCapture(device, _logger), encoder, onBytesWritten, ct, startTimeUtcTicks, startQpc);
            return;
        }

        // Linked so the caller's token and StopAsync can each cancel the capture tasks.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _encoder = encoder;
        // Zero means the caller gave no shared start, so fall back to the current QPC.
        _startQpc = startQpc != 0 ? startQpc : _qpc.Now;

        // If a specific process ID is provided, use ProcessLoopbackCapture
        if (_processId.HasValue)
        {
            try
            {
                _processLoopback = new ProcessLoopbackCapture(_processId.Value, _logger, true);
                // Throws unless the format is 48 kHz stereo 16-bit PCM. This happens before the
                // handler is attached, so the catch below drops the timeline along with the
                // capture.
                PrepareTimeline(_processLoopback.WaveFormat);
                _processLoopback.DataAvailable += OnDataAvailable;
                _processLoopback.StartRecording();
                // The activation callback is asynchronous; wait (bounded) until
                // the native side confirms capture is armed, so the track's clock
                // origin is the moment capture actually began.
                await _processLoopback.Started.WaitAsync(TimeSpan.FromSeconds(5), _cts.Token);
                CaptureMode = TrackCaptureMode.ProcessLoopback;
                _logger.LogInformation("[{Track}] Process loopback established for PID {Pid}", _trackName, _processId.Value);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Keep the track rather than dropping it, and keep the failure
                // for the caller.
                StartFailure = ex;
                // The failure is kept and logged. The track goes silent only if no device is given
                // as well; otherwise the endpoint loopback path below takes over.
                _logger.LogError(ex, "[{Track}] Process loopback for PID {Pid} could not be established; track will be silence-only", _trackName, _processId.Value);
                if (_processLoopback != null)
                {
                    // Detach before disposing so a late callback cannot reach a half-torn-down
                    // capture.
                    _processLoopback.DataAvailable -= OnDataAvailable;
                    _processLoopback.Dispose();
                    _processLoopback = null;
                }

                // Drop the timeline path so the silence-only mode below is used.
                _timedChannel?.Writer.TryComplete();
                // With _timeline cleared, the placement branch below is skipped.
                _timedChannel = null;
                _timeline = null;
            }
        }

        // Silence-only applies only when there is neither a working process capture nor a device.
        _silenceOnly = _processLoopback is null && device is null;
        if (_silenceOnly)
        {
            CaptureMode = TrackCaptureMode.SilenceOnly;
            _logger.LogWarning("[{Track}] No capture source available, running in silence-only mode", _trackName);
            StartSilenceOnTimeline(encoder, onBytesWritten, startTimeUtcTicks);
            _logger.LogInformation("[{Track}] Silence-only capture started", _trackName);
            return;
        }

        if (_processLoopback is not null)
        {
            _logger.LogInformation("[{Track}] Starting capture for process PID {Pid}", _trackName, _processLoopback.TargetProcessId);
        }
        else
        {
            // Reached only with a non-null device, because the null-device case returned as
            // silence-only above.
            _logger.LogInformation("[{Track}] Starting capture for device: {Name}", _trackName, device.FriendlyName);
        }

        // The whole callback->WAV path places packets on the sample timeline by
        // QPC: every packet bearing QPC is placed in capture order, and measured
        // underruns are silence until a real packet lands at its QPC position.
        // The WAV is written incrementally as the timeline flushes past the anchor.
        if (_timeline is not null)
        {
            string sidecarWavPath = encoder.GetSidecarWavPath(_trackName);
            _wavSink = new WavFileWriter(sidecarWavPath, TargetSampleRate, TargetChannels, 16);

            // This path has no producer task, because OnDataAvailable writes timed packets
            // straight into the channel.
            _consumerTask = Task.Run(() => ConsumerLoopTimelineToWavAsync(onBytesWritten, _cts.Token, startTimeUtcTicks), _cts.Token);

            _logger.LogInformation("[{Track}] Writing sidecar as WAV, placed by packet QPC (live-fill holdback {HoldbackMs}ms): {Path}", _trackName, LiveFillHoldback.TotalMilliseconds, sidecarWavPath);
            _logger.LogInformation("[{Track}] Capture started successfully ({Mode})", _trackName, CaptureMode);
            return;
        }

        try
        {
            _loopbackCapture = new WasapiLoopbackCapture(device);
            var deviceFormat = _loopbackCapture.WaveFormat;
            _loopbackCapture.DataAvailable += OnDataAvailable;
            CaptureMode = TrackCaptureMode.EndpointLoopback;

            // Start hardware QPC capture in parallel
            try
            {
                _hardwareQpcCapture = new HardwareQpcCapture(device, _logger);
                // Runs alongside the main capture. Its result is collected later by
                // TryTakeHardwareQpc, and a failure here only costs the hardware anchor.
                _qpcCaptureTask = _hardwareQpcCapture.CaptureFirstPacketQpcAsync(_cts.Token);
                _logger.LogInformation("[{Track}] Started parallel hardware QPC capture", _trackName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[{Track}] Failed to start hardware QPC capture, will fallback", _trackName);
            }

            // STEP 0: Extract actual device format
            _deviceChannels = deviceFormat.Channels;
            _deviceSampleRate = deviceFormat.SampleRate;
            _deviceBitsPerSample = deviceFormat.BitsPerSample;
            _isFloatFormat = deviceFormat.Encoding == WaveFormatEncoding.IeeeFloat;

            // Extract channel mask for proper FL/FR selection
            _channelMask = ExtractChannelMask(deviceFormat);
            // Pick the FL/FR channel indices from the mask.
            (_flChannelIndex, _frChannelIndex) = AudioHelpers.PickStereoFromMask(_channelMask, _deviceChannels);

            _logger.LogInformation("[{Track}] Device Format: {Rate}Hz {Ch}ch {Bits}bit, mask=0x{Mask:X}, FL={FL} FR={FR}, Float={IsFloat}",
                _trackName, _deviceSampleRate, _deviceChannels, _deviceBitsPerSample, _channelMask, _flChannelIndex, _frChannelIndex, _isFloatFormat);
            _logger.LogInformation("[{Track}] Target Format: 48000Hz 2ch 16bit (resampling from {DevRate}Hz)",
                _trackName, _deviceSampleRate);

            // The producer packetizes in the device's channels with the FL/FR
            // pick and the track volume.
            _packetizer = new DeviceAudioPacketizer(deviceFormat, _flChannelIndex, _frChannelIndex, _volumeLevel);
            // Holds 32 packets. When full, the oldest packet is discarded so that live audio keeps
            // flowing and the producer never blocks.
            _packetChannel = Channel.CreateBounded<AudioPacket>(new BoundedChannelOptions(32)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false
            });

            // Recording starts before the producer task, which idles in ProducerLoopAsync until
            // data is signalled.
            _loopbackCapture.StartRecording();
            _writerTask = Task.Run(() => ProducerLoopAsync(_cts.Token), _cts.Token);

            string mixerSourceWav = encoder.GetSidecarWavPath(_trackName);
            _wavSink = new WavFileWriter(mixerSourceWav, TargetSampleRate, TargetChannels, 16);
            _consumerTask = Task.Run(() => ConsumerLoopToWavAsync(startTime100ns, onBytesWritten, _cts.Token, startTimeUtcTicks), _cts.Token);
            _logger.LogInformation("[{Track}] Writing sidecar as WAV: {Path}", _trackName, mixerSourceWav);
            _logger.LogInformation("[{Track}] Capture started successfully ({Mode})", _trackName, CaptureMode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Track}] Failed to start capture", _trackName);
            // The exception is rethrown after logging, so unlike the process path an endpoint
            // start failure does not degrade to silence.
            throw;
        }
    }

    /// <summary>
    /// QPC-placed timeline path for a clock-driven, silence-only track: the sample
    /// timeline advances from the tracks' shared start, the WAV is written
    /// continuously, and the anchor-metadata contract matches captured tracks.
    /// </summary>
    private void StartSilenceOnTimeline(VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports.IRecordingSidecarHost encoder, Action<long>? onBytesWritten, long startTimeUtcTicks)
    {
        // The timeline is created even though no packet will arrive, so the clock-anchor and
        // metadata steps match captured tracks.
        CreateTimeline();
        string sidecarWavPath = encoder.GetSidecarWavPath(_trackName);
        _wavSink = new WavFileWriter(sidecarWavPath, TargetSampleRate, TargetChannels, 16);

        // _cts is always set by the caller before this runs.
        _consumerTask = Task.Run(() => ConsumerLoopTimelineToWavAsync(onBytesWritten, _cts!.Token, startTimeUtcTicks), _cts!.Token);
        _logger.LogInformation("[{Track}] Writing sidecar as WAV (silence-only, clock-driven from the tracks' start): {Path}", _trackName, sidecarWavPath);
    }

    /// <summary>
    /// Starts one timed packet source and joins the shared QPC timeline. The
    /// source supplies QPC/discontinuity/timestamp error context directly.
    /// </summary>
    internal async Task StartDeviceTimelineAsync(
        ITimedAudioSource source,
        VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports.IRecordingSidecarHost encoder,
        Action<long>? onBytesWritten,
        CancellationToken ct,
        long startTimeUtcTicks = 0,
        long startQpc = 0)
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _encoder = encoder;
        _startQpc = startQpc != 0 ? startQpc : _qpc.Now;
        // The timeline and channel must exist before the handler is attached, because
        // OnTimedSourcePacket ignores packets while the channel is null.
        CreateTimeline();
        _timedSource = source;
        source.PacketCaptured += OnTimedSourcePacket;

        try
        {
            source.StartRecording();
            // Bounded wait. A source that never confirms its start fails over to silence through
            // the catch below.
            await source.Started.WaitAsync(TimeSpan.FromSeconds(5), _cts.Token);

            var deviceFormat = source.WaveFormat;
            _deviceChannels = deviceFormat.Channels;
            _deviceSampleRate = deviceFormat.SampleRate;
            _deviceBitsPerSample = deviceFormat.BitsPerSample;
            _isFloatFormat = deviceFormat.Encoding == WaveFormatEncoding.IeeeFloat;
            _channelMask = ExtractChannelMask(deviceFormat);
            (_flChannelIndex, _frChannelIndex) = AudioHelpers.PickStereoFromMask(
                _channelMask, _deviceChannels);
            // Built after Started because the source's WaveFormat is read only once it is running.
            _converter = new TimedDeviceAudioConverter(
                deviceFormat, _flChannelIndex, _frChannelIndex, _volumeLevel, _qpc.Frequency);
            CaptureMode = source.IsLoopback
                ? TrackCaptureMode.EndpointLoopback
                : TrackCaptureMode.EndpointCapture;
            _logger.LogInformation(
                "[{Track}] Device Format: {Rate}Hz {Ch}ch {Bits}bit, mask=0x{Mask:X}, FL={FL} FR={FR}, Float={IsFloat}; placed by packet QPC",
                _trackName, _deviceSampleRate, _deviceChannels, _deviceBitsPerSample,
                _channelMask, _flChannelIndex, _frChannelIndex, _isFloatFormat);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            StartFailure = ex;
            _logger.LogError(ex, "[{Track}] Device capture could not be started; track will be silence-only", _trackName);
            source.PacketCaptured -= OnTimedSourcePacket;
            // Cleanup failures are ignored so the silence fallback still starts.
            try { source.StopRecording(); source.Dispose(); }
            catch { /* best-effort source cleanup */ }
            _timedSource = null;
            _timedChannel?.Writer.TryComplete();
            _timedChannel = null;
            _timeline = null;
            _converter = null;
            // Set before StartSilenceOnTimeline so its loop picks the slower tick and clock
            // anchoring.
            _silenceOnly = true;
            CaptureMode = TrackCaptureMode.SilenceOnly;
            StartSilenceOnTimeline(encoder, onBytesWritten, startTimeUtcTicks);
            return;
        }

        string sidecarWavPath = encoder.GetSidecarWavPath(_trackName);
        _wavSink = new WavFileWriter(sidecarWavPath, TargetSampleRate, TargetChannels, 16);
        _consumerTask = Task.Run(
            () => ConsumerLoopTimelineToWavAsync(onBytesWritten, _cts!.Token, startTimeUtcTicks),
            _cts!.Token);
        _logger.LogInformation(
            "[{Track}] Writing sidecar as WAV, placed by packet QPC (live-fill holdback {HoldbackMs}ms): {Path}",
            _trackName, LiveFillHoldback.TotalMilliseconds, sidecarWavPath);
        _logger.LogInformation("[{Track}] Capture started successfully ({Mode})", _trackName, CaptureMode);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _logger.LogInformation("[{Track}] Stopping capture", _trackName);

        // Stop event for timeline assembly: packets still carry QPCs from before
        // this moment, and the flush tail ends here.
        Interlocked.CompareExchange(ref _stopQpc, _qpc.Now, 0);

        try
        {
            // Give the capture a moment to catch the sound that just ended before
            // tearing the stream down.
            await Task.Delay(100, CancellationToken.None);
            _cts?.Cancel();
            await Task.Delay(50, CancellationToken.None);  // Give producer loop time to catch cancellation
            // Completing the writers after cancellation lets the drain loops see the channel end
            // instead of waiting out their 2 s limit.
            _packetChannel?.Writer.TryComplete();
            _timedChannel?.Writer.TryComplete();

            var tasks = new List<Task>();
            // _writerTask exists only on the endpoint packing path.
            if (_writerTask != null) tasks.Add(_writerTask);
            if (_consumerTask != null) tasks.Add(_consumerTask);
            if (tasks.Count > 0)
            {
                try
                {
                    // A source that stops delivering can leave a capture task
                    // blocked without ever observing cancellation; never let
                    // recording hang on it.
                    await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None);
                }
                catch (TimeoutException)
                {
                    _logger.LogWarning("[{Track}] Capture tasks did not finish within 5s; closing the WAV anyway", _trackName);
                }
                catch (Exception ex)
                {
                    // A task that ended faulted (not just cancelled) may point at
                    // a capture problem; record it instead of swallowing it whole.
                    _logger.LogDebug(ex, "[{Track}] A capture task ended without completing normally", _trackName);
                }
            }

            // The source's capture API is unwound after its task has exited.
            try
            {
                // Sources are torn down only after their consumer tasks have exited or timed out.
                if (_hardwareQpcCapture != null)
                {
                    _hardwareQpcCapture.Dispose();
                    _hardwareQpcCapture = null;
                }

                if (_processLoopback != null)
                {
                    _processLoopback.StopRecording();
                    _processLoopback.DataAvailable -= OnDataAvailable;
                    _processLoopback.Dispose();
                    _processLoopback = null;
                }

                if (_loopbackCapture != null)
                {
                    _loopbackCapture.StopRecording();
                    _loopbackCapture.DataAvailable -= OnDataAvailable;
                    _loopbackCapture.Dispose();
                    _loopbackCapture = null;
                }
                if (_timedSource != null)
                {
                    _timedSource.StopRecording();
                    _timedSource.PacketCaptured -= OnTimedSourcePacket;
                    _timedSource.Dispose();
                    _timedSource = null;
                }

                // final: true logs and gives up a pending hardware QPC rather than leaving the
                // decision open.
                TryTakeHardwareQpc(final: true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Track}] Error stopping the capture source; closing the WAV anyway", _trackName);
            }

            // Close WAV and save metadata if audio was written
            if (_wavSink != null)
            {
                // The WAV is closed before the metadata save so its length is final.
                _wavSink.Dispose();
                _wavSink = null;

                // Save metadata even if first packet is null (silence-only or failed capture)
                if (_encoder != null && _firstFrameUtcTicks.HasValue)
                {
                    try
                    {
                        // The last argument marks timeline-placed tracks.
                        await _encoder.SaveWavMetadataAsync(_trackName, _firstFrameUtcTicks.Value, TargetSampleRate, _totalSamples, _firstRealAudioUtcTicks, _firstRealAudioQpc, _wavHeadFrames, CaptureMode.ToString(), _timeline is not null ? "packet_qpc" : null);
                        double durationSeconds = (double)_totalSamples / TargetSampleRate;
                        _logger.LogInformation(
                            "[{Track}] Audio duration: {Duration:F2}s ({Samples} samples @ 48kHz)",
                            _trackName, durationSeconds, _totalSamples);
                        if (_firstRealAudioUtcTicks.HasValue)
                        {
                            // UTC ticks are 100 ns, so dividing by 10,000 gives ms. For example, a
                            // 2,500,000-tick gap is 250 ms.
                            long backfillMs = (_firstRealAudioUtcTicks.Value - _firstFrameUtcTicks.Value) / 10_000;
                            _logger.LogInformation("[{Track}] Backfill duration: {Backfill:F1}ms", _trackName, backfillMs);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "[{Track}] Failed to save metadata", _trackName);
                    }
                }
            }

            // Runs after the metadata save, once any pending anchor write has finished or timed
            // out.
            await RemoveAnchorMetadataAsync();

            // Log final metrics
            double finalDurationSeconds = (double)_totalSamples / TargetSampleRate;
            _logger.LogInformation("[{Track}] Stopped. BytesWritten={Bytes}, TotalSamples={Samples}, Duration={Duration:F2}s", 
                _trackName, _bytesWritten, _totalSamples, finalDurationSeconds);
            _logger.LogInformation("[{Track}] Overflows={Overflows}, SilenceFrames={Silence}", 
                _trackName, _overflowCount, _silenceFramesWritten);
            if (_timeline is { } timeline)
            {
                _logger.LogInformation(
                    "[{Track}] Timeline: anchorQpc={Anchor}, packets={Packets}, gapEvents={GapEvents} ({GapFrames} frames), liveFill={LiveFill} frames, overlapEvents={OverlapEvents} ({OverlapFrames} frames dropped), slew +{SlewUp}/-{SlewDown} frames, discontinuities={Disc}, timestampErrors={TsErr}, tailPad={Tail} frames, maxSlewResidual={MaxResMs:F2}ms, queueDrops={QueueDrops}",
                    _trackName, timeline.AnchorQpc?.ToString() ?? "none", timeline.PacketsPlaced,
                    timeline.GapEvents, timeline.GapSilenceFrames, timeline.LiveFillFrames,
                    timeline.OverlapEvents, timeline.OverlapDroppedFrames,
                    timeline.SlewRepeatedFrames, timeline.SlewDroppedFrames,
                    timeline.DiscontinuityResyncs, timeline.TimestampErrorPackets, timeline.TailPadFrames,
                    timeline.MaxAbsResidualFrames * 1000.0 / TargetSampleRate, Interlocked.Read(ref _timedPacketsDropped));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Track}] Error stopping capture", _trackName);
        }
    }

    // ---------- Producer: OnDataAvailable -> Bytes in bounded Channel ----------

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Empty callbacks are ignored, so no zero-length packets are queued.
        if (e.BytesRecorded <= 0) return;

        var timedChannel = _timedChannel;
        if (timedChannel is not null)
        {
            // Only process packets carry QPC. Other arguments fall through to the packetizer,
            // which is null on timeline paths, so they are dropped there.
            if (e is ProcessLoopbackPacketEventArgs processPacket)
            {
                try
                {
                    // Rent can return a larger array, so the packet carries its own byte count.
                    var converted = ArrayPool<byte>.Shared.Rent(processPacket.BytesRecorded);
                    CopyPcm16WithVolume(
                        processPacket.Buffer.AsSpan(0, processPacket.BytesRecorded),
                        converted.AsSpan(0, processPacket.BytesRecorded),
                        _volumeLevel);
                    var packet = new TimedAudioPacket(
                        converted, processPacket.BytesRecorded,
                        processPacket.QpcPosition, processPacket.IsTimestampError,
                        processPacket.IsDiscontinuity);
                    // With DropOldest, TryWrite fails only after the writer has completed. The
                    // rented buffer goes back to the pool because no reader will free it.
                    if (!timedChannel.Writer.TryWrite(packet))
                    {
                        ArrayPool<byte>.Shared.Return(converted);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[{Track}] Error queueing timestamped audio packet", _trackName);
                }
                return;
            }
        }

        // Null until the endpoint path builds it. Callbacks before then are dropped.
        if (_packetizer is null) return;

        try
        {
            if (!_packetizer.AddSamples(e.Buffer, 0, e.BytesRecorded))
            {
                // A false return from AddSamples is counted as an overflow.
                _overflowCount++;
            }

            // Release only from zero. The catch covers a race where another release fills the slot
            // first.
            if (_dataSignal.CurrentCount == 0)
            {
                try { _dataSignal.Release(); } catch (SemaphoreFullException) { }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Track}] Error buffering device audio", _trackName);
        }
    }

    private void OnTimedSourcePacket(ReadOnlySpan<byte> data, long qpc, int flags)
    {
        var timedChannel = _timedChannel;
        if (timedChannel is null || data.IsEmpty) return;
        try
        {
            // Copied because the span is valid only during this callback.
            var copy = ArrayPool<byte>.Shared.Rent(data.Length);
            data.CopyTo(copy);
            var packet = new TimedAudioPacket(copy, data.Length, qpc,
                (flags & 0x4) != 0, (flags & 0x1) != 0);
            if (!timedChannel.Writer.TryWrite(packet))
                ArrayPool<byte>.Shared.Return(copy);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Track}] Error queueing timestamped device packet", _trackName);
        }
    }

    private async Task ProducerLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var packetizer = _packetizer;
                if (packetizer is null)
                {
                    await Task.Delay(10, ct);
                    continue;
                }

                if (!packetizer.ReadyToPump)
                {
                    // Wait up to 50 ms for data, then check cancellation and readiness again.
                    await _dataSignal.WaitAsync(50, ct);
                    continue;
                }

                // Each packet leaves through EmitPacket on this thread.
                int produced = packetizer.Pump(EmitPacket);
                if (produced <= 0)
                {
                    await _dataSignal.WaitAsync(50, ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Track}] Error in producer loop", _trackName);
        }
    }

    /// <summary>
    /// Pump-thread sink: pooled copy into the bounded channel feeding the WAV
    /// consumer.
    /// </summary>
    private void EmitPacket(ReadOnlySpan<byte> packet)
    {
        var converted = ArrayPool<byte>.Shared.Rent(packet.Length);
        packet.CopyTo(converted);
        // The channel drops the oldest packet when full, so a false return here means the writer
        // has completed.
        if (!_packetChannel!.Writer.TryWrite(new AudioPacket(converted, packet.Length)))
        {
            ArrayPool<byte>.Shared.Return(converted);
        }
    }

    // Extract channel mask from WaveFormat
    private uint ExtractChannelMask(WaveFormat deviceFormat)
    {
        try
        {
            if (WaveFormatChannelMask.TryRead(deviceFormat, out var mask))
            {
                return mask;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[{Track}] Could not read the channel mask from the device format; using the default for {Ch} channels", _trackName, _deviceChannels);
        }
        // Fallback: use conventional layouts for the channel count, not positional pairs.
        return _deviceChannels switch
        {
            1 => 0x00000004, // FC
            2 => 0x00000003, // FL | FR - already front-left at index 0
            6 => 0x0000003F, // FL | FR | FC | LFE | BL | BR
            8 => 0x0000063F, // 7.1: FL | FR | FC | LFE | BL | BR | SL | SR
            _ => 0x00000003,
        };
    }

    private void AppendToAccum(ReadOnlySpan<byte> src)
    {
        if (_accum.Length - _accumLen < src.Length)
        {
            // Grows to at least double the size. For example, 8192 bytes plus 10,000 more needed
            // gives max(16384, used+10000).
            Array.Resize(ref _accum, Math.Max(_accum.Length * 2, _accumLen + src.Length));
        }
        src.CopyTo(_accum.AsSpan(_accumLen));
        _accumLen += src.Length;
    }

    private async Task FlushFramesFromAccumAsync(int frameBytes, CancellationToken ct, Action<long>? onBytesWritten)
    {
        while (_accumLen >= frameBytes)
        {
            await _wavSink!.WriteAsync(_accum.AsMemory(0, frameBytes), ct);
            // Shifts the leftover bytes to the front, so _accum always starts at a frame boundary.
            Buffer.BlockCopy(_accum, frameBytes, _accum, 0, _accumLen - frameBytes);
            _accumLen -= frameBytes;
            _bytesWritten += frameBytes;
            // One stereo 16-bit frame is 4 bytes, so 3840 bytes is 960 frames.
            _totalSamples += frameBytes / 4; // 4 bytes per stereo 16-bit frame
            onBytesWritten?.Invoke(_bytesWritten);
        }
    }

    // ---------- Consumer: Bytes packets from Channel -> WAV Write ----------

    private async Task ConsumerLoopToWavAsync(long startTime100ns, Action<long>? onBytesWritten, CancellationToken ct, long startTimeUtcTicks = 0)
    {
        // 48000 × 2 × 2 / 50 = 3840 bytes, which is 20 ms.
        int frameBytes = (TargetSampleRate * BytesPerSample * TargetChannels) / 50; // 3840 for 20ms
        byte[] fixedSilenceBuffer = new byte[frameBytes];
        var reader = _packetChannel!.Reader;

        try
        {
            long t0 = startTime100ns;
            long expectedSamples = _totalSamples;
            long? firstRealAudioTime100ns = null;
            
            // Use the start time passed in by the caller for WAV metadata
            // (Ensures split audio tracks have exact same logical mixing time origin)
            if (_firstFrameUtcTicks is null)
            {
                if (startTimeUtcTicks > 0)
                {
                    _firstFrameUtcTicks = startTimeUtcTicks;
                    _logger.LogDebug("[{Track}] First frame UTC ticks (from capture start): {Ticks}", _trackName, _firstFrameUtcTicks.Value);
                }
                else
                {
                    _firstFrameUtcTicks = DateTime.UtcNow.Ticks;
                    _logger.LogWarning("[{Track}] Using DateTime.UtcNow for WAV start (startTimeUtcTicks not provided)", _trackName);
                }
            }

            _logger.LogInformation("[{Track}] Starting main WAV loop - t0={T0}, initial samples={Samples}", _trackName, t0, expectedSamples);

            while (!ct.IsCancellationRequested)
            {
                Interlocked.Increment(ref _wavLoopPasses);
                bool didWork = false;

                // Read available audio packets, filling WAV stream gaps
                while (reader.TryRead(out var packet))
                {
                    int n = packet.Count;
                    AppendToAccum(packet.Buffer.AsSpan(0, n));
                    // The data is copied into _accum before the buffer goes back to the pool.
                    ArrayPool<byte>.Shared.Return(packet.Buffer);
                    didWork = true;

                    // Track first real audio time to determine if it's fully backfilled
                    if (firstRealAudioTime100ns is null)
                    {
                        firstRealAudioTime100ns = _clock.MonotonicTimestamp100ns;
                        _firstRealAudioUtcTicks = DateTime.UtcNow.Ticks;
                        // Frames written before the first real audio. This path starts with no
                        // backfill, so it is normally 0.
                        _wavHeadFrames = _totalSamples;
                        TryTakeHardwareQpc();
                        _logger.LogInformation("[{Track}] First real audio packet in WAV loop - UTC ticks: {Ticks}, QPC: {Qpc}, WAV head frames: {HeadFrames}",
                            _trackName, _firstRealAudioUtcTicks.Value, _firstRealAudioQpc ?? 0, _wavHeadFrames);
                    }
                }

                // Take ownership of hardware QPC as soon as the parallel capture
                // task resolves. Leaving this to the stop path could permanently
                // omit a valid hardware anchor while real WAV frames are already
                // being written.
                if (firstRealAudioTime100ns is not null)
                {
                    // Checked on every pass until the hardware task resolves.
                    TryTakeHardwareQpc();
                }
                
                // Flush any complete frames from the accumulator
                await FlushFramesFromAccumAsync(frameBytes, ct, onBytesWritten);

                expectedSamples = _totalSamples;

                // Check if we need to fill silence to keep WAV stream caught up with monotonic timeline
                if (firstRealAudioTime100ns is not null)
                {
                    long elapsed_100ns = _clock.MonotonicTimestamp100ns - firstRealAudioTime100ns.Value;
                    // ticks (100ns) scaled to 48kHz samples: elapsed * 48,000 / 10,000,000
                    long shouldSamples = (elapsed_100ns * TargetSampleRate) / 10_000_000L;
                    
                    long missingSamples = shouldSamples - expectedSamples;
                    
                    // Fill missing samples with silence, one 20ms frame at a time,
                    // while we are behind by at least 20ms
                    while (missingSamples >= frameBytes / (BytesPerSample * TargetChannels))
                    {
                        AppendToAccum(fixedSilenceBuffer.AsSpan(0, frameBytes));
                        await FlushFramesFromAccumAsync(frameBytes, ct, onBytesWritten);
                        expectedSamples = _totalSamples;
                        missingSamples = shouldSamples - expectedSamples;
                        _silenceFramesWritten++;
                        
                        didWork = true;

                        // Fires at frames 1, 51, 101 and so on, which is once per second of
                        // silence.
                        if (_silenceFramesWritten % 50 == 1) // Log every 1 second of silence
                        {
                            _logger.LogDebug("[{Track}] Filled {Count} silence frames (missing {Missing} samples)", 
                                _trackName, _silenceFramesWritten, missingSamples);
                        }
                    }
                }

                // If no data available and we didn't just output silence, wait efficiently
                if (!didWork)
                {
                    var waitTask = reader.WaitToReadAsync(ct).AsTask();
                    // Waits at most 2 ms, so the silence check above runs again even without
                    // packets.
                    var completed = await Task.WhenAny(waitTask, Task.Delay(2, ct)) == waitTask && waitTask.IsCompletedSuccessfully;
                    if (completed)
                    {
                        completed = await waitTask;
                    }
                }
            }

            // Log final totals
            long finalSamples = _totalSamples;
            double finalDuration = (double)finalSamples / TargetSampleRate;
            _logger.LogInformation("[{Track}] Main loop complete - Total samples written: {Samples} ({Duration:F2}s), Silence frames: {Silence}", 
                _trackName, finalSamples, finalDuration, _silenceFramesWritten);

            // Drain remaining packets after cancellation so final audio is captured
            // Otherwise, cancellation stops reading from channel but may leave data buffered
            _logger.LogInformation("[{Track}] Draining remaining audio packets after cancellation", _trackName);
            var drainStart = System.Diagnostics.Stopwatch.StartNew();
            int drainedPackets = 0;
            // Capped at 2 s. Each read waits at most 10 ms, after which the loop treats the
            // channel as empty.
            while (drainStart.ElapsedMilliseconds < 2000) // Max 2 seconds to drain
            {
                bool didWork = false;
                AudioPacket packet = default;
                // Not cancellable, because ct is already cancelled at this point.
                var readTask = reader.ReadAsync(CancellationToken.None).AsTask();
                var completed = await Task.WhenAny(readTask, Task.Delay(10)) == readTask && readTask.IsCompletedSuccessfully;
                if (completed)
                {
                    didWork = true;
                    packet = await readTask;
                }
                
                if (didWork)
                {
                    // Drained packet - write to WAV
                    int n = packet.Count;
                    AppendToAccum(packet.Buffer.AsSpan(0, n));
                    await FlushFramesFromAccumAsync(frameBytes, CancellationToken.None, onBytesWritten);
                    ArrayPool<byte>.Shared.Return(packet.Buffer);
                    drainedPackets++;
                }
                else
                {
                    // No more packets available
                    if (_accumLen > 0)
                    {
                        // Pad the remainder to exactly one full logical frame before final flush
                        _logger.LogDebug("[{Track}] Flushing final {Bytes} bytes from accumulator", _trackName, _accumLen);
                        // Zero-pads a partial tail to one full 20 ms frame so it is still written.
                        while (_accumLen < frameBytes)
                        {
                            AppendToAccum(new byte[frameBytes - _accumLen]);
                        }
                        await FlushFramesFromAccumAsync(frameBytes, CancellationToken.None, onBytesWritten);
                    }
                    break;
                }
            }
            
            if (drainedPackets > 0)
            {
                _logger.LogInformation("[{Track}] Drained {Count} remaining audio packets after cancellation", _trackName, drainedPackets);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal cancellation - allow loop exit
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Track}] Error in WAV consumer loop", _trackName);
        }
    }

    // ------------- Capture timeline -------------

    private void TryTakeHardwareQpc(bool final = false)
    {
        var qpcTask = _qpcCaptureTask;
        // Once a QPC is held or the task is gone, nothing more happens here.
        if (_firstRealAudioQpc.HasValue || qpcTask is null)
        {
            return;
        }

        if (qpcTask.IsCompletedSuccessfully)
        {
            _firstRealAudioQpc = qpcTask.Result;
            _logger.LogInformation("[{Track}] Hardware QPC captured: {Qpc}", _trackName, _firstRealAudioQpc.Value);
        }
        else if (qpcTask.IsCompleted || final)
        {
            _logger.LogWarning(
                qpcTask.Exception?.GetBaseException(),
                "[{Track}] No hardware QPC for the first packet ({State}); qpc_first_real_audio left unset so finalization uses UTC sync instead of a consumer-clock QPC that is late by the pipeline latency",
                _trackName, qpcTask.IsCompleted ? qpcTask.Status.ToString() : "still pending at stop");
        }
        else
        {
            return;
        }

        // Clearing these means every later call returns early.
        _qpcCaptureTask = null;
        _hardwareQpcCapture?.Dispose();
        _hardwareQpcCapture = null;
    }


    /// <summary>
    /// Throws unless the negotiated format is 48 kHz / 2ch / 16-bit PCM, which
    /// timeline placement supports; then creates the timeline.
    /// </summary>
    private void PrepareTimeline(WaveFormat format)
    {
        // Placement assumes 4-byte 48 kHz frames, so any other format is rejected.
        if (format.SampleRate != TargetSampleRate
            || format.Channels != TargetChannels
            || format.BitsPerSample != BytesPerSample * 8
            || format.Encoding != WaveFormatEncoding.Pcm)
        {
            throw new InvalidOperationException(
                $"Process loopback must deliver {TargetSampleRate} Hz / {TargetChannels} ch / 16-bit PCM for QPC placement, got {format}");
        }

        CreateTimeline();
    }

    private void CreateTimeline()
    {
        _timeline = new AudioTimelineAssembler(
            TargetSampleRate, TargetChannels * BytesPerSample, _qpc.Frequency, LiveFillHoldback);
        // Holds up to 512 timed packets and drops the oldest when full. The callback counts each
        // dropped packet and returns its buffer to the pool, which the channel would not do.
        _timedChannel = Channel.CreateBounded<TimedAudioPacket>(new BoundedChannelOptions(512)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true,
            AllowSynchronousContinuations = false
        }, dropped => { Interlocked.Increment(ref _timedPacketsDropped); ArrayPool<byte>.Shared.Return(dropped.Buffer); });
    }

    /// <summary>
    /// Copies 16-bit PCM, scaling each sample by the volume with rounding and
    /// clamping; a unit volume is a plain copy.
    /// </summary>
    internal static void CopyPcm16WithVolume(ReadOnlySpan<byte> source, Span<byte> destination, float volume)
    {
        // An exact volume of 1 is copied byte for byte, with no rounding.
        if (volume == 1f)
        {
            source.CopyTo(destination);
            return;
        }

        var input = MemoryMarshal.Cast<byte, short>(source);
        var output = MemoryMarshal.Cast<byte, short>(destination);
        for (int i = 0; i < input.Length; i++)
        {
            // Round, then clamp. For example, 30000 × 1.5 = 45000 becomes 32767, and −30000 × 1.5
            // becomes −32768.
            float scaled = MathF.Round(input[i] * volume);
            output[i] = (short)Math.Clamp(scaled, -32768f, 32767f);
        }
    }

    // ---------------------------------------------------------------
    // QPC-placed timeline consumer (process tracks)
    // ---------------------------------------------------------------

    /// <summary>
    /// The QPC-placement counterpart of ConsumerLoopToWavAsync: instead of
    /// packing packets back to back and synthesising gap silence, each packet
    /// is written at its own QPC position on the sample timeline, and measured
    /// underruns become silence until a real packet lands there.
    /// </summary>
    private async Task ConsumerLoopTimelineToWavAsync(
        Action<long>? onBytesWritten, CancellationToken ct, long startTimeUtcTicks)
    {
        var timeline = _timeline!;
        var reader = _timedChannel!.Reader;

        // An existing origin is kept. Otherwise the caller's start is used, then the current UTC
        // time.
        long t0Utc = _firstFrameUtcTicks ?? (startTimeUtcTicks > 0 ? startTimeUtcTicks : DateTime.UtcNow.Ticks);
        _firstFrameUtcTicks ??= t0Utc;

        // The first delivered packet becomes the timeline anchor below, so no
        // frames before it count as head silence.
        _wavHeadFrames = 0;

        try
        {
            // 10 ms for captured tracks, 100 ms for silence-only tracks.
            using var tick = new PeriodicTimer(_silenceOnly ? SilenceOnlyTimelineTick : TimeSpan.FromMilliseconds(10));
            while (!ct.IsCancellationRequested)
            {
                Interlocked.Increment(ref _wavLoopPasses);
                DrainTimedPackets(reader, timeline);
                long nowQpc = _qpc.Now;
                // Runs before AdvanceTo so a packetless track gets anchored first.
                AnchorOnTheClockIfSilent(timeline, nowQpc, stopping: false);
                timeline.AdvanceTo(nowQpc);
                await FlushTimelineAsync(timeline, onBytesWritten, ct);
                await tick.WaitForNextTickAsync(ct);
            }
        }
        catch (OperationCanceledException)
        {
            // normal cancellation: fall through to drain
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Track}] Error in timeline WAV loop", _trackName);
        }

        // Drain whatever the source delivered between the stop and completion,
        // then flush the timeline up to stop QPC + the capture tail.
        try
        {
            var drain = System.Diagnostics.Stopwatch.StartNew();
            // Waits up to 2 s for the writer to be completed, draining as packets arrive.
            while (!reader.Completion.IsCompleted && drain.ElapsedMilliseconds < 2000)
            {
                DrainTimedPackets(reader, timeline);
                await Task.Delay(10, CancellationToken.None);
            }
            DrainTimedPackets(reader, timeline);
            // Pushes out any frames still held inside the converter before the timeline finishes.
            _converter?.Flush(_placeConverted ??= PlaceOnTimeline);

            long stopQpc = Interlocked.Read(ref _stopQpc);
            // Zero means StopAsync never stamped a stop, so the current time is used.
            if (stopQpc == 0) stopQpc = _qpc.Now;
            // A stop that beats the first packet still anchors, so the WAV is not empty.
            AnchorOnTheClockIfSilent(timeline, stopQpc, stopping: true);
            timeline.Finish(stopQpc);
            await FlushTimelineAsync(timeline, onBytesWritten, CancellationToken.None);
            _logger.LogInformation(
                "[{Track}] Timeline WAV loop complete - {Frames} frames ({Duration:F2}s)",
                _trackName, timeline.FramesWritten,
                timeline.FramesWritten / (double)TargetSampleRate);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Track}] Error draining timeline WAV loop", _trackName);
        }
    }

    private void DrainTimedPackets(ChannelReader<TimedAudioPacket> reader, AudioTimelineAssembler timeline)
    {
        while (reader.TryRead(out var packet))
        {
            try
            {
                if (_converter is { } converter)
                {
                    converter.Push(packet.Buffer.AsSpan(0, packet.Count), packet.Qpc,
                        packet.TimestampError, packet.Discontinuity, _placeConverted ??= PlaceOnTimeline);
                }
                else
                {
                    PlaceOnTimeline(packet.Buffer.AsSpan(0, packet.Count), packet.Qpc,
                        packet.TimestampError, packet.Discontinuity);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(packet.Buffer);
            }
        }
    }

    /// <summary>
    /// Anchors a clock-driven track while it has no packet at all yet, or when it
    /// will never receive one (silence-only source or a stop that beats the first
    /// device packet): fail-open to the clock origin instead of an empty WAV, so
    /// the track exists and is writable. Only once NO packet has been placed -
    /// once one has anchored the timeline the blind tail stays bounded by the
    /// capture stop as before.
    /// </summary>
    private void AnchorOnTheClockIfSilent(AudioTimelineAssembler timeline, long nowQpc, bool stopping)
    {
        if (timeline.AnchorQpc is not null) return;

        // Grace converted to QPC ticks. For example, at a frequency of 10,000,000, 1 s is
        // 10,000,000 ticks.
        long graceQpc = (long)(FirstPacketGrace.TotalSeconds * _qpc.Frequency);
        // Captured tracks wait out the grace period for a real packet. Silence-only tracks and
        // stops anchor immediately.
        if (!_silenceOnly && !stopping && (nowQpc - _startQpc) < graceQpc)
            return;
        // A false return means no anchor was set, so there is nothing to record.
        if (!timeline.EnsureAnchor(_startQpc)) return;

        long anchorQpc = timeline.AnchorQpc!.Value;
        _firstRealAudioQpc = anchorQpc;
        // Back-dates the current UTC time by the QPC distance to the anchor, so both clocks name
        // the same instant.
        _firstRealAudioUtcTicks = DateTime.UtcNow.Ticks
            - Shared.Application.Time.TimeUnits.QpcToHns(_qpc.Now - anchorQpc, _qpc.Frequency);
        _logger.LogInformation(
            "[{Track}] No packet to anchor on ({Why}); the track is clock-driven silence from the tracks' start (QPC {Qpc}) until a packet arrives",
            _trackName,
            _silenceOnly ? "no source" : stopping ? "none before the stop" : $"none within {FirstPacketGrace.TotalSeconds:F0} s",
            anchorQpc);
        if (!stopping) WriteAnchorMetadata();
    }

    private void WriteAnchorMetadata()
    {
        string? path;
        if (_encoder is not null && _firstFrameUtcTicks is long first)
        {
            try
            {
                // If the path cannot be formed, the anchor write is skipped.
                path = WavAnchorMetadata.PathFor(_encoder.GetSidecarWavPath(_trackName));
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentOutOfRangeException)
            {
                return;
            }

            var anchor = new WavAnchorMetadata(
                _trackName, CaptureMode.ToString(), first,
                _firstRealAudioUtcTicks, _firstRealAudioQpc, _wavHeadFrames,
                TargetSampleRate,
                _timeline is not null ? "packet_qpc" : null);
            // Written off-thread so the audio path does not block on file I/O. Failures are only
            // logged.
            _anchorWrite = Task.Run(() =>
            {
                try { anchor.Write(path); }
                catch (Exception ex) { _logger.LogDebug(ex, "[{Track}] Could not write the anchor metadata {Path}", _trackName, path); }
            });
        }
    }

    private async Task RemoveAnchorMetadataAsync()
    {
        var pending = _anchorWrite;
        if (pending is not null)
        {
            // Waits at most 2 s so the write finishes before the delete below. Errors from it are
            // ignored.
            try { await pending.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { }
        }
        try
        {
            if (_encoder is not null)
            {
                // The anchor file is deleted at stop, after the full WAV metadata has been saved.
                string path = WavAnchorMetadata.PathFor(_encoder.GetSidecarWavPath(_trackName));
                if (File.Exists(path)) File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[{Track}] Could not remove the anchor metadata", _trackName);
        }
    }

    /// <summary>
    /// Timeline sink: counts silence frames from placer gaps, and - the first
    /// time a packet anchors the timeline - writes the metadata so the offline
    /// mixer can align this track.
    /// </summary>
    private void PlaceOnTimeline(ReadOnlySpan<byte> pcm, long qpc, bool timestampError, bool discontinuity)
    {
        var timeline = _timeline!;
        // Compared after Place to catch the single call that sets the anchor.
        bool anchoredBefore = timeline.AnchorQpc is not null;
        long gapBefore = timeline.GapSilenceFrames;
        timeline.Place(pcm, qpc, timestampError, discontinuity);

        if (!anchoredBefore && timeline.AnchorQpc is long anchorQpc)
        {
            _firstRealAudioQpc = anchorQpc;
            _firstRealAudioUtcTicks = DateTime.UtcNow.Ticks
                - Shared.Application.Time.TimeUnits.QpcToHns(_qpc.Now - anchorQpc, _qpc.Frequency);
            _logger.LogInformation(
                "[{Track}] First real audio packet in WAV loop - UTC ticks: {Ticks}, QPC: {Qpc}, WAV head frames: {HeadFrames} (anchor = first delivered packet, placed by packet QPC)",
                _trackName, _firstRealAudioUtcTicks.Value, anchorQpc, _wavHeadFrames);
            WriteAnchorMetadata();
        }

        long gapFrames = timeline.GapSilenceFrames - gapBefore;
        if (gapFrames > 0)
        {
            // Counted in ~20 ms fill blocks (960 frames).
            _silenceFramesWritten += (gapFrames + 959) / 960;
            // Logs the first 20 gaps, then every 100th.
            if (++_timelineGapLogs <= 20 || _timelineGapLogs % 100 == 0)
            {
                _logger.LogDebug("[{Track}] Filled {Count} silence frames (missing {Missing} samples) for a gap in packet positions",
                    _trackName, (gapFrames + 959) / 960, gapFrames);
            }
        }
    }

    /// <summary>
    /// Writes the timeline's pending contiguous region to the WAV as one block
    /// and advances _bytesWritten/_totalSamples.
    /// </summary>
    private async Task FlushTimelineAsync(AudioTimelineAssembler timeline,
        Action<long>? onBytesWritten, CancellationToken ct)
    {
        var pending = timeline.Pending;
        // Nothing to do without pending data or an open WAV.
        if (pending.Length == 0 || _wavSink is null) return;

        await _wavSink.WriteAsync(pending, ct);
        // Cleared only after the write succeeds, so a failed write leaves the data pending.
        timeline.ClearPending();
        _bytesWritten += pending.Length;
        // 4 bytes per frame. For example, 3840 bytes is 960 frames.
        _totalSamples += pending.Length / BytesPerSample / TargetChannels;
        onBytesWritten?.Invoke(_bytesWritten);
    }

    public void Dispose()
    {
        // Cancel first so loops stop before their sources and the WAV are disposed.
        _cts?.Cancel();
        _cts?.Dispose();
        _processLoopback?.Dispose();
        _loopbackCapture?.Dispose();
        _timedSource?.Dispose();
        _hardwareQpcCapture?.Dispose();
        _packetChannel?.Writer.TryComplete();
        _timedChannel?.Writer.TryComplete();
        _wavSink?.Dispose();
        _dataSignal.Dispose();
    }
}
