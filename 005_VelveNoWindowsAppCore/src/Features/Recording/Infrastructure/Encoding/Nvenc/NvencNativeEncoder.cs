/*
 * Records video by converting captured BGRA frames to NV12 on the shared D3D11 device, submitting
 * them to an NVENC session and handing the bitstream to an ffmpeg mux process or a test sink.
 * Capture threads call WriteVideoAsync and RequestTimelineRepeats, which push work into a bounded
 * channel without waiting. One background thread reads that channel, converts into a ring of
 * registered textures and submits in order, reusing the newest converted slot for duplicates and
 * repeats. A tick that cannot be queued becomes an owed repeat that the encode thread repays
 * later, so the file keeps its timeline length. StartAsync must succeed once before frames are
 * accepted; StopAsync closes the channel, waits for the drain, finishes the mux, checks the output
 * and tears down the native objects.
 */
using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Interop;
using VelveNo.WindowsApp.Core.Utilities;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
/// The NVENC pipeline on a device the capture session shares: source → converter → NV12 →
/// NVENC → bitstream muxed by ffmpeg.
///</summary>
/// <remarks>
/// The session goes through <see cref="INvEncApi"/> rather than the interop class.
/// </remarks>
internal sealed class NvencNativeEncoder : IEncoder2, IEncoder, IAsyncDisposable, IRecordingSidecarHost
{
    public const string EncoderKindName = "nvenc-native";

    private readonly ILogger<NvencNativeEncoder> _logger;
    private readonly ID3D11DeviceProvider _deviceProvider;
    private readonly MediaToolsOptions _mediaTools;
    private readonly INvEncApi _api;
    /// <summary>
    /// Sidecar audio and metadata state; every IRecordingSidecarHost member delegates to it.
    /// </summary>
    private readonly RecordingSidecarState _sidecars;

    /// <summary>
    /// Assigned before the session is opened, so a failed open is still torn down by
    /// TeardownNative.
    /// </summary>
    private NvencSession? _session;
    private NvencEncodeSettings? _settings;
    private ID3D11Texture2D[] _inputTextures = [];   // registered once each; the ring
    /// <summary>
    /// Index i pairs with _inputTextures[i]; an Event query ended after each conversion and polled
    /// by IsRendered.
    /// </summary>
    private ID3D11Query?[] _inputReady = [];         // per-ring-slot completion probe of the conversion
    private BgraToNv12Converter? _converter;
    private NvencEffectiveOptions? _options;
    private string? _outputPath;

    /// <summary>
    /// Stopwatch-tick statistics of WaitRendered, reported only in the stop log.
    /// </summary>
    private long _inputWaits;
    private long _inputWaitTicksTotal;
    private long _inputWaitTicksMax;
    private long _inputReadyTimeouts;

    /// <summary>
    /// Set only when ffmpeg is launched; with BitstreamSinkOverride it stays null and StopAsync
    /// keeps the exit code at -1.
    /// </summary>
    private NvencMuxProcess? _mux;
    /// <summary>
    /// Destination given to every Submit and Flush, whether it is the mux or the override.
    /// </summary>
    private INvencBitstreamSink? _sink;
    /// <summary>
    /// Set only after the session, sink and encode thread exist; WriteVideoAsync reads it without
    /// the lock.
    /// </summary>
    private volatile bool _started;
    /// <summary>
    /// 0 until StopAsync begins; an int so Interlocked.Exchange lets only the first stop call
    /// proceed.
    /// </summary>
    private int _stopping;
    private bool _stopped;
    /// <summary>
    /// Makes WriteVideoAsync throw the latched session fault once; later calls return quietly.
    /// </summary>
    private int _faultThrown;
    /// <summary>
    /// Ticks with no frame encoded, to be repaid as repeats of the newest slot; OweRepeats caps it
    /// at ten minutes of frames.
    /// </summary>
    private int _owedRepeats;
    /// <summary>
    /// Repeats still sitting in the channel: added before the write, subtracted when the encode
    /// loop reads them.
    /// </summary>
    private int _queuedRepeats;
    /// <summary>
    /// Frame id of the frame converted into _lastRenderedSlot, used to spot pacer duplicates.
    /// </summary>
    private ulong _lastRenderedFrameId;
    private long _duplicatesByReference;
    private EncoderPipelineStats? _finalPipelineStats;
    /// <summary>
    /// Stopwatch timestamp of the last backlog warning; 0 means none yet.
    /// </summary>
    private long _lastBacklogWarnAt;
    private int _backlogWarnings;
    private int _backlogPeak;

    private const int MaxBehindEpisodesLogged = 10;
    /// <summary>
    /// Counts each tick from WriteVideoAsync and every repeat requested; at one tick per frame it
    /// is the timeline position.
    /// </summary>
    private long _timelineTicks;
    private int _behindEpisodes;
    private bool _inBehindEpisode;
    private long _behindEpisodeStartTick;
    private long _behindEpisodeStartCount;
    private long _lastBehindTick;

    private Channel<EncodeWork>? _encodeQueue;
    /// <summary>
    /// Frames referenced by the channel or under conversion; at MaxHeldFrames the next frame is
    /// dropped and owed.
    /// </summary>
    private int _heldFrames;
    private const int MaxHeldFrames = 2;
    /// <summary>
    /// Bounds all work items, frames and repeat requests alike; a full channel makes TryWrite fail.
    /// </summary>
    private const int EncodeQueueCapacity = 512;
    private Thread? _encodeThread;
    /// <summary>
    /// Source of DeviceLock, so the session's device work is serialised with other users of the
    /// device context.
    /// </summary>
    private ID3D11Multithread? _multithread;
    /// <summary>
    /// Set when the drain or the join times out; TeardownNative then leaves the session and
    /// textures alone.
    /// </summary>
    private bool _encodeThreadStuck;
    private int _timelineRepeatsTotal;
    private int _timelineRepeatsDroppedTotal;
    private long _framesDroppedNoSlot;
    private long _framesDroppedEncoderBehind;
    private int? _exitCode;
    /// <summary>
    /// Results of StopAsync, exposed through GetExitCode and IsOutputValid.
    /// </summary>
    private bool _outputValid;

    /// <summary>
    /// Upper bound on how long a submission waits for the converted NV12 to be done on the
    /// GPU before submitting it anyway.
    /// </summary>
    private static readonly TimeSpan InputReadyTimeout = TimeSpan.FromSeconds(2);

    private int _srcWidth;
    private int _srcHeight;
    /// <summary>
    /// Converted slots awaiting submission, in submit order; each entry holds its own slot retain.
    /// </summary>
    private readonly Queue<(int Slot, RenderedKind Kind)> _rendered = new();

    /// <summary>
    /// How a submitted frame reached the encoder: a fresh conversion, a timeline repeat, or a
    /// pacer duplicate of the newest frame.
    /// </summary>
    private enum RenderedKind
    {
        Fresh,
        /// <summary>
        /// Counted in TimelineRepeatsTotal once the submit succeeds.
        /// </summary>
        TimelineRepeat,
        /// <summary>
        /// Counted in DuplicatesByReference once the submit succeeds.
        /// </summary>
        DuplicateByReference,
    }

    /// <summary>
    /// A unit of encode work: a frame reference to convert and submit, or a count of timeline
    /// repeats.
    /// </summary>
    private readonly record struct EncodeWork(RefCountedFrame? Frame, int Repeats);

    /// <summary>
    /// Held by WriteVideoAsync around its stop check and enqueue, and by StopAsync while completing
    /// the writer, so no frame takes a reference after the channel closes; TeardownNative holds it
    /// around session teardown.
    /// </summary>
    private readonly object _submitLock = new();
    /// <summary>
    /// Completed at the end of StartAsync; continuations run asynchronously so waiters never resume
    /// on the starting thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _readyTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Minimum spacing between backlog warnings from NoteBacklog.
    /// </summary>
    internal TimeSpan BacklogWarnInterval { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Completed in the encode loop's finally block; StopAsync races it against EncodeDrainTimeout.
    /// </summary>
    private readonly TaskCompletionSource _encodeDone =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal TimeSpan EncodeDrainTimeout { get; set; } = TimeSpan.FromSeconds(120);
    internal TimeSpan MuxFinishTimeout { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Awaited after the encode thread starts and before frames are accepted; a throwing hook is
    /// only logged.
    /// </summary>
    public Func<Task>? BeforeEncoderLaunch { get; set; }

    /// <summary>
    /// Raised on every session fault and on each backlog warning.
    /// </summary>
    public event Action<string>? Degraded;
    /// <summary>
    /// Raised for session faults only after start succeeded and before stop began.
    /// </summary>
    public event Action<string>? Failed;

    public NvencNativeEncoder(
        ILogger<NvencNativeEncoder> logger,
        ID3D11DeviceProvider deviceProvider,
        IOptions<MediaToolsOptions> mediaTools,
        INvEncApi api)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        // A null options wrapper and a null Value both throw.
        _mediaTools = mediaTools?.Value ?? throw new ArgumentNullException(nameof(mediaTools));
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _sidecars = new RecordingSidecarState(logger, "[nvenc]");
    }

    public string EncoderKind => EncoderKindName;

    /// <summary>
    /// -1 means nothing converted yet; otherwise this slot carries one extra retain from
    /// KeepAsNewest.
    /// </summary>
    private int _lastRenderedSlot = -1;

    /// <summary>
    /// Converted slots allowed to wait before the oldest must be waited on; 4 until settings exist.
    /// </summary>
    private int MaxRenderedWaiting => _settings?.RenderSlack ?? 4;

    /// <summary>
    /// At most one second of owed repeats is repaid per work item.
    /// </summary>
    private int MaxOwedRepeatsPerItem => Math.Max(1, _settings?.Fps ?? _options?.Fps ?? 60);

    /// <summary>
    /// Warnings begin above one second of frames, e.g. more than 60 pending repeats at 60 fps.
    /// </summary>
    private int BacklogWarnThreshold => MaxOwedRepeatsPerItem;

    public int TimelineRepeatsTotal => Volatile.Read(ref _timelineRepeatsTotal);
    public int TimelineRepeatsDroppedTotal => Volatile.Read(ref _timelineRepeatsDroppedTotal);
    public long DuplicatesByReference => Interlocked.Read(ref _duplicatesByReference);

    /// <summary>
    /// Frozen after the stop drain; before that a live snapshot of the session, or null with no
    /// session.
    /// </summary>
    public EncoderPipelineStats? PipelineStats
        => _finalPipelineStats ?? (_session is { } s ? Snapshot(s) : null);

    /// <summary>
    /// Frames dropped count both copy loss from a full ring and the encoder falling behind.
    /// </summary>
    private EncoderPipelineStats Snapshot(NvencSession s) => new(
        s.SlowLocks,
        s.EncodeLatencyAvgMs,
        s.EncodeLatencyMaxMs,
        Interlocked.Read(ref _framesDroppedNoSlot) + Interlocked.Read(ref _framesDroppedEncoderBehind),
        0,
        s.DeviceLockMaxMs,
        s.LockWaitAvgMs);

    public NvencEncodeSettings? Settings => _settings;

    /// <summary>
    /// Test seam, not a configuration surface: when set, used in place of launching ffmpeg for the
    /// bitstream. Production always takes the ffmpeg mux.
    /// </summary>
    internal INvencBitstreamSink? BitstreamSinkOverride { get; set; }

    public long FramesSubmitted => _session?.FramesSubmitted ?? 0;
    public long FramesWritten => _session?.FramesWritten ?? 0;
    public long NeedMoreInputReturns => _session?.NeedMoreInputReturns ?? 0;
    public int MaxInFlight => _session?.MaxInFlight ?? 0;

    /// <summary>
    /// Assumes a 1920x1080 source when no size is given.
    /// </summary>
    public Task StartAsync(EffectiveRecordingOptions options, string outputPath, CancellationToken ct)
        => StartAsync(options, outputPath, 1920, 1080, ct);

    public Task StartAsync(EffectiveRecordingOptions options, string outputPath, int srcWidth, int srcHeight, CancellationToken ct)
        => StartAsync(options, outputPath, srcWidth, srcHeight, ct, TimeSpan.FromSeconds(30));

    public async Task StartAsync(EffectiveRecordingOptions options, string outputPath,
        int srcWidth, int srcHeight, CancellationToken ct, TimeSpan startupTimeout)
    {
        // Only a successful start sets _started, so this guards reuse after a completed start.
        if (_started) throw new InvalidOperationException("NvencNativeEncoder is single-use");
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _outputPath = outputPath ?? throw new ArgumentNullException(nameof(outputPath));
        // GetDirectoryName returns null for a root path, which falls back to the current
        // directory.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath) ?? ".");
        // Sidecars begin before any device work, so their paths exist even if the encoder then
        // fails.
        _sidecars.Begin(options, outputPath);

        NvencEncodeSettings? settings = null;
        // Failures here tear down whatever was built; NvencUnavailableException is rethrown as it
        // is, anything else except cancellation is wrapped in one.
        try
        {
            OpenSessionAndConfigure(options, srcWidth, srcHeight);
            settings = _settings!;

            var override_ = BitstreamSinkOverride;
            if (override_ is not null)
            {
                _sink = override_;
            }
            else
            {
                // The mux is told the session's output size and frame rate, not the source's.
                _mux = NvencMuxProcess.Start(_logger, _mediaTools.FfmpegPath, settings.CodecFamily,
                    settings.Width, settings.Height, settings.Fps, outputPath);
                _sink = _mux;
            }

            // Started last because the loop submits into _sink and needs the session configured.
            StartEncodeThread();
        }
        catch (NvencUnavailableException)
        {
            TeardownNative();
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            TeardownNative();
            throw new NvencUnavailableException(
                $"native NVENC could not be initialised: {ex.GetType().Name}: {ex.Message}", ex);
        }

        try
        {
            if (BeforeEncoderLaunch is not null) await BeforeEncoderLaunch().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[nvenc] BeforeEncoderLaunch hook failed; continuing without it");
        }

        // Frames written before this point return without being queued.
        _started = true;
        _readyTcs.TrySetResult(true);

        _logger.LogInformation(
            "[nvenc] Session ready: {Codec} {W}x{H}@{Fps} cq{Cq} maxrate {Max} kbps, bf {Bf} ({Bref}), lookahead {La}, aq s{Saq}/t{Taq}, ring {Ring} textures, tier {Tier}",
            settings.CodecFamily, settings.Width, settings.Height, settings.Fps, settings.TargetQuality,
            settings.MaxBitrateKbps, settings.BFrames, settings.BFrameRefMode, settings.LookaheadDepth,
            settings.SpatialAq ? 1 : 0, settings.TemporalAq ? 1 : 0, settings.InputRingSize, settings.Tier);
    }

    /// <summary>Device-touching setup: converter, session, configuration and the input ring.</summary>
    private void OpenSessionAndConfigure(EffectiveRecordingOptions options, int srcWidth, int srcHeight)
    {
        // With no device the encoder reports itself unavailable, which StartAsync rethrows
        // unchanged.
        ID3D11Device d3d = _deviceProvider.D3D11Device ?? throw new NvencUnavailableException("no D3D11 device", null!);

        _converter = new BgraToNv12Converter(d3d);
        // The converter decides the output size from the source size and requested resolution; the
        // session is built for that output.
        _converter.Initialize(srcWidth, srcHeight, options.Resolution);
        _srcWidth = srcWidth;
        _srcHeight = srcHeight;

        int w = _converter.OutputWidth, h = _converter.OutputHeight;
        // NV12 subsamples chroma 2x2, so odd sizes are rejected; StartAsync wraps this as
        // NvencUnavailableException.
        if ((w & 1) != 0 || (h & 1) != 0)
            throw new InvalidOperationException($"converter output {w}x{h} is not even-sized");

        var session = new NvencSession(_api, _logger);
        // Every fault is reported as degradation; it is a failure only while recording and not
        // stopping.
        session.Faulted += msg =>
        {
            Degraded?.Invoke(msg);
            if (_started && Volatile.Read(ref _stopping) == 0)
                Failed?.Invoke($"NVENC encoder faulted: {msg}");
        };
        _session = session;

        session.Open(d3d.NativePointer);

        // Any codec family other than "av1", compared case-insensitively, falls back to H.264.
        var codecGuid = options.CodecFamily.Equals("av1", StringComparison.OrdinalIgnoreCase)
            ? NvEncGuids.NV_ENC_CODEC_AV1_GUID
            : NvEncGuids.NV_ENC_CODEC_H264_GUID;

        // Whether the driver lists the codec is passed on to the capability query.
        bool codecListed = session.ListsCodec(codecGuid);
        var caps = session.QueryCapabilities(codecGuid, codecListed);
        // The decided settings fix output size, frame rate, ring size and render slack for the
        // rest of the session.
        _settings = NvencSessionConfig.Decide(
            options.CodecFamily, w, h, options.Fps, options.Quality, caps, options.MaxBitrateMbps);

        session.Configure(_settings);

        // Allocate the input ring once; each texture is registered with the session once.
        int ring = _settings.InputRingSize;
        // Ring textures are NV12 at output size, render-target and shader-resource bound so the
        // converter can draw into them.
        _inputTextures = new ID3D11Texture2D[ring];
        var nativePointers = new nint[ring];
        var desc = new Texture2DDescription
        {
            Width = (uint)w,
            Height = (uint)h,
            Format = Format.NV12,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            MipLevels = 1,
            ArraySize = 1,
            SampleDescription = new SampleDescription(1, 0),
            CPUAccessFlags = CpuAccessFlags.None,
            Usage = ResourceUsage.Default,
            MiscFlags = ResourceOptionFlags.None,
        };
        _inputReady = new ID3D11Query?[ring];
        for (int i = 0; i < ring; i++)
        {
            var tex = d3d.CreateTexture2D(desc);
            _inputTextures[i] = tex;
            nativePointers[i] = tex.NativePointer;
            _inputReady[i] = d3d.CreateQuery(new QueryDescription(QueryType.Event));
        }
        // Registered in one call after every texture exists; the ring never changes afterwards.
        session.RegisterInputs(nativePointers);
    }

    /// <summary>
    /// Queue a repeat request for the encode thread; when the queue is closed or unavailable, the
    /// ticks are owed instead.
    /// </summary>
    public void RequestTimelineRepeats(int count)
    {
        if (count <= 0) return;
        // Updated here without the submit lock.
        _timelineTicks += count;
        var queue = _encodeQueue;
        if (queue is not null && Volatile.Read(ref _stopping) == 0)
        {
            // Counted before the write so the backlog includes it by the time the reader subtracts
            // it.
            Interlocked.Add(ref _queuedRepeats, count);
            var work = new EncodeWork(Frame: null, Repeats: count);
            if (queue.Writer.TryWrite(work))
            {
                NoteBacklog();
                return;
            }
            // The queue was completed between the _stopping check and the write - the lapse lands
            // in owe, where the stop drain repays it like any other backlog.
            Interlocked.Add(ref _queuedRepeats, -count);
        }
        // Reached before start, during stop, or when the write failed; the ticks still count
        // toward the timeline.
        OweRepeats(count);
        NoteBacklog();
    }

    private void NoteBacklog()
    {
        // Backlog is owed plus queued repeats; e.g. 90 owed and 60 queued at 60 fps gives 150
        // frames, 2.5 s.
        int owed = Volatile.Read(ref _owedRepeats);
        int queued = Volatile.Read(ref _queuedRepeats);
        int total = owed + queued;
        int peak, snapshot;
        do
        {
            snapshot = total;
            peak = Volatile.Read(ref _backlogPeak);
        } while (snapshot > peak && Interlocked.CompareExchange(ref _backlogPeak, snapshot, peak) != peak);
        if (total <= BacklogWarnThreshold) return;
        long now = Stopwatch.GetTimestamp();
        long lastAt = Volatile.Read(ref _lastBacklogWarnAt);
        // Throttled to one warning per BacklogWarnInterval; a zero timestamp means no warning yet.
        if (lastAt != 0 && Stopwatch.GetElapsedTime(lastAt, now) < BacklogWarnInterval) return;
        // Only the thread that wins this swap logs, so concurrent callers warn once.
        if (Interlocked.CompareExchange(ref _lastBacklogWarnAt, now, lastAt) != lastAt) return;
        Interlocked.Increment(ref _backlogWarnings);
        int fps = MaxOwedRepeatsPerItem;
        double seconds = total / (double)fps;
        _logger.LogWarning(
            "[nvenc] Repeat backlog {Backlog} frames ({Seconds:F1} s at {Fps} fps): {Owed} owed because the encoder ran behind, {Queued} queued by pacer stalls; {Held} frames wait for conversion. While it lasts the picture updates about once a second and runs ahead of the audio by the owed count",
            total, seconds, fps, owed, queued, Volatile.Read(ref _heldFrames));
        Degraded?.Invoke($"Encoder {seconds:F1} s behind ({total} frames of repeats pending)");
    }

    /// <summary>
    /// Hands the frame to the encode thread through a bounded channel; the caller never waits.
    /// When too many frames are held, or the queue is full, the tick is owed as a repeat instead.
    /// </summary>
    public Task WriteVideoAsync(RefCountedFrame frame, CancellationToken ct)
    {
        // Ignored before start and once stop begins; the tick is not counted.
        if (!_started || Volatile.Read(ref _stopping) != 0) return Task.CompletedTask;
        var session = _session!;
        // A latched session fault stops all further conversion.
        if (session.Fault is { } latchedFault)
        {
            // The fault latches, and every later frame would only repeat this.
            if (Interlocked.Exchange(ref _faultThrown, 1) == 0)
                throw new InvalidOperationException($"NVENC encoder faulted: {latchedFault}");
            return Task.CompletedTask;
        }
        bool dropped = false;
        lock (_submitLock)
        {
            // Re-checked under the lock because StopAsync completes the writer while holding it.
            if (_stopping != 0) return Task.CompletedTask;
            _timelineTicks++;
            // Convert backlog full: the tick never stalls on the encoder. An owed repeat
            // replaces the frame, so the file loses no tick.
            if (Volatile.Read(ref _heldFrames) >= MaxHeldFrames)
            {
                Interlocked.Increment(ref _framesDroppedEncoderBehind);
                OweRepeats(1);
                dropped = true;
            }
            else
            {
                // The reference keeps the capture surface alive after the caller releases it; the
                // encode loop releases it.
                frame.AddRef();
                Interlocked.Increment(ref _heldFrames);
                // Fails when the channel is full or already completed; the reference and held
                // count are undone.
                if (!_encodeQueue!.Writer.TryWrite(new EncodeWork(frame, 0)))
                {
                    Interlocked.Decrement(ref _heldFrames);
                    frame.Release();
                    Interlocked.Increment(ref _framesDroppedEncoderBehind);
                    OweRepeats(1);
                    dropped = true;
                }
            }
        }
        // Episode bookkeeping runs outside the lock; a dropped tick may open an episode, a queued
        // one may close it.
        if (dropped) { NoteBehindTick(); NoteBacklog(); } else NoteQueuedTick();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Episode diagnostics: logs the tick the encoder fell behind, for the first
    /// <see cref="MaxBehindEpisodesLogged"/> episodes.
    /// </summary>
    private void NoteBehindTick()
    {
        // Every behind tick moves the end of the current episode; only the first one opens it.
        _lastBehindTick = _timelineTicks;
        if (_inBehindEpisode) return;

        _inBehindEpisode = true;
        _behindEpisodeStartTick = _timelineTicks;
        // Baseline so the caught-up log can report how many ticks this episode repeated.
        _behindEpisodeStartCount = Interlocked.Read(ref _framesDroppedEncoderBehind);
        int e = ++_behindEpisodes;
        if (e <= MaxBehindEpisodesLogged)
        {
            _logger.LogInformation(
                "[nvenc] Encoder behind at {Offset:F1} s into the recording (episode {Episode}): {Held} frames wait for conversion, {Owed} repeats owed, {Queued} queued by pacer stalls - this tick repeats the newest frame. The episode ends when a second passes with nothing owed; one with no end logged is a lock-in",
                TimelineOffsetSeconds(_timelineTicks), e, Volatile.Read(ref _heldFrames),
                Volatile.Read(ref _owedRepeats), Volatile.Read(ref _queuedRepeats));
        }
        else if (e == MaxBehindEpisodesLogged + 1)
        {
            _logger.LogInformation(
                "[nvenc] Encoder behind again at {Offset:F1} s; further episodes are not logged (the stop line carries the totals)",
                TimelineOffsetSeconds(_timelineTicks));
        }
    }

    private void NoteQueuedTick()
    {
        // Only an open episode with nothing owed can close.
        if (!_inBehindEpisode || Volatile.Read(ref _owedRepeats) != 0) return;
        // "Caught up" needs a stretch with nothing behind it, not just an empty owe counter.
        if (_timelineTicks - _lastBehindTick < MaxOwedRepeatsPerItem) return;
        _inBehindEpisode = false;
        // Episodes past the logging cap close without a log line.
        if (_behindEpisodes > MaxBehindEpisodesLogged) return;
        long repeated = Interlocked.Read(ref _framesDroppedEncoderBehind) - _behindEpisodeStartCount;
        _logger.LogInformation(
            "[nvenc] Encoder caught up: behind from {From:F1} s to {To:F1} s into the recording (episode {Episode}), {Repeated} ticks repeated in that time",
            TimelineOffsetSeconds(_behindEpisodeStartTick), TimelineOffsetSeconds(_lastBehindTick),
            _behindEpisodes, repeated);
    }

    private double TimelineOffsetSeconds(long tick)
        => tick / (double)MaxOwedRepeatsPerItem;

    private void StartEncodeThread()
    {
        var session = _session!;
        // Without ID3D11Multithread the session gets no device guard.
        _multithread = ((ComObject)_deviceProvider.D3D11Device).QueryInterfaceOrNull<ID3D11Multithread>();
        var mt = _multithread;
        if (mt is not null) session.DeviceGuard = () => new DeviceLock(mt);
        // One reader, the encode thread; writers are WriteVideoAsync and RequestTimelineRepeats,
        // which use TryWrite only.
        _encodeQueue = Channel.CreateBounded<EncodeWork>(new BoundedChannelOptions(EncodeQueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait,
            AllowSynchronousContinuations = true,
        });
        // Background so it cannot keep the process alive; a dedicated thread because the loop
        // blocks synchronously.
        _encodeThread = new Thread(EncodeLoop) { IsBackground = true, Name = "nvenc-encode", Priority = ThreadPriority.AboveNormal };
        _encodeThread.Start();
    }

    private void EncodeLoop()
    {
        var session = _session!;
        var queue = _encodeQueue!.Reader;
        try
        {
            while (true)
            {
                if (queue.TryRead(out var work))
                {
                    if (work.Frame is { } frame)
                    {
                        try
                        {
                            // A frame whose id matches the newest conversion reuses that slot
                            // instead of converting again.
                            if (IsDuplicateOfNewest(session, frame))
                                QueueDuplicateByReference(session);
                            else
                                RenderAndSubmit(session, frame);
                        }
                        finally
                        {
                            // Runs even when conversion throws, so the capture reference and held
                            // count are always returned.
                            frame.Release();
                            Interlocked.Decrement(ref _heldFrames);
                        }
                    }
                    else
                    {
                        // Uncounted before encoding so the backlog stops including these repeats.
                        Interlocked.Add(ref _queuedRepeats, -work.Repeats);
                        EncodeRepeats(session, work.Repeats);
                    }
                    // After every item up to one second of owed repeats is repaid, so fresh frames
                    // are not starved.
                    RepayOwedRepeats(session, MaxOwedRepeatsPerItem);
                }
                else
                {
                    // Idle with repeats owed: repay before blocking on the channel.
                    if (Volatile.Read(ref _owedRepeats) > 0 && RepayOwedRepeats(session, MaxOwedRepeatsPerItem))
                        continue;
                    // Blocks this thread; false means the writer completed and the channel is
                    // empty, ending the loop.
                    if (!queue.WaitToReadAsync().AsTask().GetAwaiter().GetResult()) break;
                }
            }
            // Stop drains the backlog: owed repeats are repaid first so the file carries every
            // tick, then every rendered frame is submitted and the session flushed.
            RepayOwedRepeatsAtStop(session);
            SubmitAllRendered(session);
            session.Flush(_sink);
            // Drops the extra retain on the newest slot once nothing else can reuse it.
            if (_lastRenderedSlot >= 0)
            {
                session.ReleaseSlot(_lastRenderedSlot);
                _lastRenderedSlot = -1;
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the loop as a session fault rather than escaping the thread.
            session.RaiseFault("encode thread", ex);
        }
        finally
        {
            // Frames left in the queue still hold capture-pool references; return them.
            while (queue.TryRead(out var work))
            {
                if (work.Frame is { } frame)
                {
                    frame.Release();
                    Interlocked.Decrement(ref _heldFrames);
                }
            }
            _encodeDone.TrySetResult();
        }
    }

    private void RenderAndSubmit(NvencSession session, RefCountedFrame frame)
    {
        // After a latched fault the frame is released, never rendered.
        if (session.Fault is not null) return;

        int width = frame.Frame.Width;
        int height = frame.Frame.Height;
        // The session's size is fixed; a changed source is rescaled into it by re-initialising the
        // converter.
        if (width != _srcWidth || height != _srcHeight)
        {
            _logger.LogInformation(
                "[nvenc] Source changed {OldW}x{OldH} -> {W}x{H}; rescaling into the session's {OutW}x{OutH}",
                _srcWidth, _srcHeight, width, height, _settings!.Width, _settings.Height);
            try
            {
                using (session.Guard(NvencSession.DeviceLockSite.Convert))
                {
                    // The device lock is held because the converter re-creates device resources.
                    _converter!.Initialize(width, height, _settings.Width, _settings.Height);
                }
            }
            catch (Exception ex)
            {
                session.RaiseFault("converter re-init", ex);
                return;
            }
            _srcWidth = width;
            _srcHeight = height;
        }

        // A failed slot drops the frame; the tick is owed and later repaid as a repeat.
        if (!TryTakeSlot(session, out int slot))
        {
            Interlocked.Increment(ref _framesDroppedNoSlot);
            OweRepeats(1);
            return;
        }

        try
        {
            // The conversion and its readiness marker are issued under one device lock, so the
            // marker follows the draw.
            using (session.Guard(NvencSession.DeviceLockSite.Convert))
            {
                using (var source = SurfaceInteropHelper.GetD3D11TextureFromDirect3DSurface(frame.Frame.Surface))
                {
                    _converter!.ConvertBgraToNv12(source, _inputTextures[slot]);
                }
                MarkRendered(slot);
            }
        }
        catch (Exception ex)
        {
            // The slot was taken but never queued, so it is returned here.
            session.RaiseFault("frame render", ex);
            session.ReleaseSlot(slot);
            return;
        }

        // Made newest before queueing so repeats that follow reuse this conversion.
        KeepAsNewest(session, slot, frame.Frame.FrameId);
        QueueRendered(session, slot, RenderedKind.Fresh);
    }

    /// <summary>
    /// Hold the newest rendered slot so repeats and duplicates can reuse it.
    /// </summary>
    private void KeepAsNewest(NvencSession session, int slot, ulong frameId)
    {
        // Retaining the new slot before releasing the old keeps exactly one newest-slot retain.
        session.RetainSlot(slot);
        if (_lastRenderedSlot >= 0)
            session.ReleaseSlot(_lastRenderedSlot);
        _lastRenderedSlot = slot;
        _lastRenderedFrameId = frameId;
    }

    private bool IsDuplicateOfNewest(NvencSession session, RefCountedFrame frame)
        => _lastRenderedSlot >= 0
            && session.Fault is null
            && frame.Frame.FrameId == _lastRenderedFrameId;

    /// <summary>
    /// The newest converted input is already identical, so queue its slot instead of
    /// converting a second time; the render slack owns the slot until NVENC submits that work.
    /// </summary>
    private void QueueDuplicateByReference(NvencSession session)
    {
        // Each queued entry takes its own retain, separate from the newest-slot retain.
        session.RetainSlot(_lastRenderedSlot);
        QueueRendered(session, _lastRenderedSlot, RenderedKind.DuplicateByReference);
    }

    /// <summary>
    /// Queue a timeline repeat of the newest rendered slot.
    /// </summary>
    private void QueueRepeat(NvencSession session)
    {
        session.RetainSlot(_lastRenderedSlot);
        QueueRendered(session, _lastRenderedSlot, RenderedKind.TimelineRepeat);
    }

    private void MarkRendered(int slot)
    {
        ID3D11DeviceContext ctx = _deviceProvider.ImmediateContext;
        // Ending the event query marks the point after the conversion; the flush sends it to the
        // GPU so it can signal.
        ctx.End(_inputReady[slot]!);
        ctx.Flush();
    }

    private void QueueRendered(NvencSession session, int slot, RenderedKind kind)
    {
        _rendered.Enqueue((slot, kind));
        // With render slack 4, queueing a fifth waiting entry forces a wait on the oldest.
        SubmitRendered(session, _rendered.Count > MaxRenderedWaiting);
    }

    private void SubmitRendered(NvencSession session, bool waitForOldest)
    {
        // Submits in FIFO order and stops at the first unfinished conversion, unless told to wait
        // for it.
        while (_rendered.Count > 0)
        {
            var (slot, kind) = _rendered.Peek();
            if (!IsRendered(slot))
            {
                if (!waitForOldest) return;
                WaitRendered(slot);
            }
            // The wait applies to the head entry only; later entries are submitted only if already
            // done.
            waitForOldest = false;
            _rendered.Dequeue();
            var res = session.Submit(slot, _sink);
            // The slot left the queue but produced no output; the tick is owed so the timeline
            // stays complete.
            if (res == NvencSubmitResult.DroppedNoBitstream)
            {
                // A submit that lost its bitstream is owed, and the next turn repays.
                OweRepeats(1);
                continue;
            }
            if (res == NvencSubmitResult.Submitted && kind == RenderedKind.TimelineRepeat)
                Interlocked.Increment(ref _timelineRepeatsTotal);
            else if (res == NvencSubmitResult.Submitted && kind == RenderedKind.DuplicateByReference)
                Interlocked.Increment(ref _duplicatesByReference);
        }
    }

    private void SubmitAllRendered(NvencSession session)
    {
        while (_rendered.Count > 0) SubmitRendered(session, waitForOldest: true);
    }

    /// <summary>
    /// Take a convert slot, submitting rendered frames (waiting for each) until one frees; false
    /// when none does.
    /// </summary>
    private bool TryTakeSlot(NvencSession session, out int slot)
    {
        if (session.TryAcquireSlot(out slot))
            return true;

        // E.g. ring full with three waiting entries: each pass submits at least the head and
        // retries until a slot frees or nothing is left.
        while (_rendered.Count > 0)
        {
            SubmitRendered(session, waitForOldest: true);
            if (session.TryAcquireSlot(out slot))
                return true;
        }

        return false;
    }

    // Readiness is marked on the device immediate context; a flushing read pushes the event to
    // the GPU.
    private bool IsRendered(int slot, bool flush = false)
    {
        ID3D11DeviceContext ctx = _deviceProvider.ImmediateContext;
        var result = ctx.GetData(_inputReady[slot]!, nint.Zero, 0,
            flush ? AsyncGetDataFlags.None : AsyncGetDataFlags.DoNotFlush);
        // GetData returns Ok once the event has signalled; a not-ready success code passes
        // CheckError and yields false, a failure code throws.
        if (result == Result.Ok) return true;
        result.CheckError();
        return false;
    }

    private void WaitRendered(int slot)
    {
        long startedAt = Stopwatch.GetTimestamp();
        int spins = 0;
        // Polls with flush, yielding eight times and then sleeping 1 ms per turn.
        while (!IsRendered(slot, flush: true))
        {
            if (Stopwatch.GetElapsedTime(startedAt) > InputReadyTimeout)
            {
                // Only the first timeout is logged; all are counted for the stop summary.
                if (Interlocked.Increment(ref _inputReadyTimeouts) == 1)
                    _logger.LogWarning("[nvenc] A converted frame was not done on the GPU after {Timeout} ms; submitting it anyway",
                        InputReadyTimeout.TotalMilliseconds);
                break;
            }
            if (spins < 8)
                Thread.Yield();
            else
                Thread.Sleep(1);
            spins++;
        }
        long ticks = Stopwatch.GetTimestamp() - startedAt;
        Interlocked.Increment(ref _inputWaits);
        Interlocked.Add(ref _inputWaitTicksTotal, ticks);
        // Stopwatch ticks; the stop log converts them to milliseconds.
        if (ticks > Interlocked.Read(ref _inputWaitTicksMax)) Interlocked.Exchange(ref _inputWaitTicksMax, ticks);
    }

    /// <summary>Queue <paramref name="count"/> repeats of the newest rendered slot; with nothing
    /// rendered yet, the rest are owed.</summary>
    private void EncodeRepeats(NvencSession session, int count)
    {
        for (int i = 0; i < count; i++)
        {
            if (session.Fault is not null) return;
            // E.g. 5 repeats with nothing converted: all 5 are owed and repaid once a frame
            // exists.
            if (_lastRenderedSlot < 0)
            {
                OweRepeats(count - i);
                return;
            }
            QueueRepeat(session);
        }
    }

    /// <summary>Repay up to <paramref name="max"/> owed ticks with repeats of the last frame; false
    /// when nothing was submitted.</summary>
    private bool RepayOwedRepeats(NvencSession session, int max)
    {
        if (_lastRenderedSlot < 0 || session.Fault is not null) return false;
        int owed, take;
        do
        {
            // Takes at most max at once; e.g. 150 owed with max 60 takes 60 and leaves 90.
            owed = Volatile.Read(ref _owedRepeats);
            take = Math.Min(owed, max);
            if (take <= 0) return false;
        }
        while (Interlocked.CompareExchange(ref _owedRepeats, owed - take, owed) != owed);

        long submitted = session.FramesSubmitted;
        EncodeRepeats(session, take);
        // Repeats still waiting in _rendered do not count, so this can be false even after
        // queueing some.
        return session.FramesSubmitted > submitted;
    }

    /// <summary>Stop-time drain: repay every owed tick, without yielding to fresh work, so the file
    /// carries its full elapsed duration.</summary>
    private void RepayOwedRepeatsAtStop(NvencSession session)
    {
        // Takes the whole debt at once so nothing owed later is missed by this drain.
        int owed = Interlocked.Exchange(ref _owedRepeats, 0);
        if (owed <= 0 || _lastRenderedSlot < 0) return;
        int written = 0;
        // A fault stops the drain; the rest is reported as unpaid.
        while (written < owed && session.Fault is null)
        {
            QueueRepeat(session);
            written++;
        }
        if (written < owed)
        {
            Interlocked.Add(ref _timelineRepeatsDroppedTotal, owed - written);
            _logger.LogWarning("[nvenc] {Unpaid} of {Owed} owed repeats could not be written at stop",
                owed - written, owed);
        }
        else
        {
            _logger.LogInformation("[nvenc] Repaid {Owed} owed repeats at stop", owed);
        }
    }

    /// <summary>The accumulator behind owed repeats: bounded so a runaway producer cannot grow it
    /// without limit, counting whatever the cap dropped.</summary>
    private void OweRepeats(int count)
    {
        if (count <= 0) return;
        // Ten minutes of owed ticks: far beyond any real stall, small enough to stay bounded.
        int ts = Math.Max(1, _settings?.Fps ?? _options?.Fps ?? 60) * 600;
        int owed, room, allowed;
        do
        {
            owed = Volatile.Read(ref _owedRepeats);
            room = ts - owed;
            allowed = Math.Min(count, Math.Max(0, room));
        }
        while (Interlocked.CompareExchange(ref _owedRepeats, owed + allowed, owed) != owed);
        int dropped = count - allowed;
        if (dropped > 0)
        {
            Interlocked.Add(ref _timelineRepeatsDroppedTotal, dropped);
            _logger.LogWarning("[nvenc] Timeline repeat request of {Count} exceeds the {Cap}-frame cap; {Dropped} dropped",
                count, ts, dropped);
        }
    }


    public async Task StopAsync(CancellationToken ct)
    {
        // Only the first caller stops; later calls return immediately.
        if (Interlocked.Exchange(ref _stopping, 1) != 0) return;

        // Not started: no thread or mux to drain, only native objects to free.
        if (!_started)
        {
            TeardownNative();
            _stopped = true;
            return;
        }

        // Stamp metadata before anything blocks.
        await _sidecars.FlushMetadataAsync().ConfigureAwait(false);

        var session = _session!;

        // Closing the queue ends the encode loop once it has drained.
        lock (_submitLock) _encodeQueue?.Writer.TryComplete();
        var drained = await Task.WhenAny(_encodeDone.Task, Task.Delay(EncodeDrainTimeout, CancellationToken.None)).ConfigureAwait(false);
        // On timeout the thread is marked stuck, so teardown leaves its session alone.
        if (!ReferenceEquals(drained, _encodeDone.Task))
        {
            _encodeThreadStuck = true;
            session.RaiseFault("encode thread",
                new TimeoutException($"the encode thread did not finish within {EncodeDrainTimeout.TotalSeconds:F0} s"));
        }
        // Taken after the drain on both paths.
        _finalPipelineStats = Snapshot(session);

        int exitCode = -1;
        if (_mux is not null)
        {
            // The mux is given its own timeout and is not cancelled by the caller's token.
            exitCode = await _mux.FinishAsync(MuxFinishTimeout, CancellationToken.None).ConfigureAwait(false);
        }
        _exitCode = exitCode;

        var outputFile = _outputPath is not null && File.Exists(_outputPath) ? new FileInfo(_outputPath) : null;
        // Valid needs exit code 0, no session fault and a file over 10 KiB (10,240 bytes).
        _outputValid = exitCode == 0 && session.Fault is null && outputFile is not null && outputFile.Length > 10 * 1024;
        if (exitCode != 0 && _mux is not null)
            foreach (var line in _mux.StderrTail) _logger.LogError("[nvenc.mux] {Line}", line);

        // Private sidecars are transcoded only for a valid recording, using the caller's token.
        if (_outputValid)
            await new SidecarTranscoder(_logger, _mediaTools.FfmpegPath, "[nvenc]")
                .TranscodePrivateSidecarsAsync(_sidecars.MicrophoneWavPath, _sidecars.VoiceChatWavPath, ct).ConfigureAwait(false);

        // Teardown runs before the summaries; they read only counters and the session's
        // statistics.
        TeardownNative();
        _stopped = true;

        _logger.LogInformation("[nvenc] Encode thread - slow locks {SlowLocks}, encode latency avg {LatAvg:F1} ms / max {LatMax:F1} ms, ring-full ticks {RingFull}, encoder-behind ticks {Behind} (repeated while {Held} frames waited for conversion) in {Episodes} behind episode(s){Unresolved}, repeat backlog peak {BacklogPeak} frames, reported {BacklogWarnings}x",
        session.SlowLocks, session.EncodeLatencyAvgMs, session.EncodeLatencyMaxMs, Interlocked.Read(ref _framesDroppedNoSlot), Interlocked.Read(ref _framesDroppedEncoderBehind), MaxHeldFrames,
            _behindEpisodes, _inBehindEpisode ? $" (the last, from {TimelineOffsetSeconds(_behindEpisodeStartTick):F1} s, never caught up)" : "",
            Volatile.Read(ref _backlogPeak), Volatile.Read(ref _backlogWarnings));
        // The stored average and maximum are Stopwatch ticks, converted to milliseconds through
        // GetElapsedTime from 0.
        _logger.LogInformation("[nvenc] Device lock held (capture and OCR wait on it): {LockSummary}; waited (lock free) for {Waits} conversions, avg {WaitAvg:F1} / max {WaitMax:F1} ms, {Timeouts} past {Timeout} s",
            session.DeviceLockSummary,
            Interlocked.Read(ref _inputWaits),
            Interlocked.Read(ref _inputWaits) > 0
                ? Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _inputWaitTicksTotal) / Interlocked.Read(ref _inputWaits)).TotalMilliseconds : 0,
            Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _inputWaitTicksMax)).TotalMilliseconds,
            Interlocked.Read(ref _inputReadyTimeouts), InputReadyTimeout.TotalSeconds);
        _logger.LogInformation("[nvenc] Video stats - submitted {Submitted}, written {Written} ({MB:F1} MB), pacer duplicates by reference {DupRef}, repeats {Repeats} (+{DroppedRepeats} beyond cap), no-slot drops {NoSlot}, need-more-input returns {Nmi}, max in flight {MaxInFlight}/{Ring}",
            session.FramesSubmitted, session.FramesWritten, session.BytesWritten / 1_048_576.0,
            DuplicatesByReference,
            TimelineRepeatsTotal, TimelineRepeatsDroppedTotal,
            Interlocked.Read(ref _framesDroppedNoSlot) + Interlocked.Read(ref _framesDroppedEncoderBehind) + session.FramesDroppedNoBitstream,
            session.NeedMoreInputReturns, session.MaxInFlight, _settings?.InputRingSize ?? 0);
        if (_outputValid)
            _logger.LogInformation("[enc] Recording complete: {OutputPath} ({SizeMB:F2} MB)", _outputPath, outputFile!.Length / 1_048_576.0);
        else
            _logger.LogError("[enc] Recording FAILED - {Reason}: {OutputPath}", session.Fault ?? $"mux exit {_exitCode}", _outputPath);
    }

    /// <summary>Native objects in dependency order; idempotent. Nulls out the conversion target.</summary>
    private void TeardownNative()
    {
        // Completing the writer lets a thread still running reach its drain and exit.
        _encodeQueue?.Writer.TryComplete();
        var encodeThread = _encodeThread;
        // Waits at most five seconds; a thread still alive is treated as stuck.
        if (encodeThread is not null && encodeThread.IsAlive
            && !encodeThread.Join(TimeSpan.FromSeconds(5))) _encodeThreadStuck = true;
        if (_encodeThreadStuck)
        {
            // The thread is still inside the driver: tearing the session down now could deadlock.
            // The session and its textures are leaked deliberately; the mux is safe to end regardless.
            _logger.LogError("[nvenc] The encode thread is stuck in a driver call; leaving the session and its textures alive rather than tearing them down under it");
            _mux?.Dispose();
            _mux = null;
            return;
        }
        // Unfinished conversions still own their capture-pool references.
        while (_encodeQueue?.Reader.TryRead(out var work) == true)
        {
            if (work.Frame is { } unsubmitted)
            {
                unsubmitted.Release();
                Interlocked.Decrement(ref _heldFrames);
            }
        }

        // The session goes first: the ring textures are registered with it and must outlive it.
        lock (_submitLock)
        {
            _session?.Teardown();
        }
        _multithread?.Dispose(); _multithread = null;
        foreach (var tex in _inputTextures) tex?.Dispose();
        _inputTextures = [];
        foreach (var q in _inputReady) q?.Dispose();
        _inputReady = [];
        _converter?.Dispose();
        _converter = null;
        _mux?.Dispose();
        _mux = null;
    }

    /// <summary>
    /// Audio is not muxed by this encoder; calls are accepted and ignored.
    /// </summary>
    public Task WriteAudioAsync(ReadOnlyMemory<byte> pcm, long sampleTicks, CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// Completes once StartAsync succeeds; a failed start leaves it pending until the token
    /// cancels.
    /// </summary>
    public Task WaitForReadyAsync(CancellationToken ct) => _readyTcs.Task.WaitAsync(ct);

    /// <summary>IRecordingSidecarHost delegates.</summary>
    public void StampTimeBase(long gateOpenedUtcTicks, long videoQpc) => _sidecars.StampTimeBase(gateOpenedUtcTicks, videoQpc);
    public void RefineTimeBase(long gateOpenedUtcTicks, long videoQpc) => _sidecars.RefineTimeBase(gateOpenedUtcTicks, videoQpc);

    /// <summary>
    /// Accepted frames need no tracking here.
    /// </summary>
    public void OnFrameAccepted() { }

    public int? GetExitCode() => _exitCode;
    public bool IsOutputValid() => _outputValid;
    public string GetSidecarWavPath(string trackName) => _sidecars.GetSidecarWavPath(trackName);
    public Task SaveWavMetadataAsync(string trackName, long firstFrameUtcTicks, int sampleRate,
        long totalSamples, long? firstRealAudioUtcTicks = null, long? firstRealAudioQpc = null,
        long wavHeadFrames = 0, string? captureMode = null, string? placement = null)
        => _sidecars.SaveWavMetadataAsync(trackName, firstFrameUtcTicks, sampleRate, totalSamples,
            firstRealAudioUtcTicks, firstRealAudioQpc, wavHeadFrames, captureMode, placement);
    public void OnGameAudioBytesWritten(long totalBytesWritten) => _sidecars.OnGameAudioBytesWritten(totalBytesWritten);

    public async ValueTask DisposeAsync()
    {
        // Best-effort and idempotent: a failed start leaves _stopped false and the conversion target
        // allocated, and dispose may be the only caller left.
        if (!_stopped)
        {
            try { await StopAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "[nvenc] Stop during dispose failed"); }
        }
        // Runs even after a successful stop; every step checks for null or empty first.
        TeardownNative();
    }

    /// <summary>
    /// Enters the device's multithread lock on construction and leaves on dispose; the session uses
    /// it in using blocks through DeviceGuard.
    /// </summary>
    private sealed class DeviceLock : IDisposable
    {
        private readonly ID3D11Multithread _mt;

        public DeviceLock(ID3D11Multithread mt)
        {
            _mt = mt;
            _mt.Enter();
        }

        public void Dispose() => _mt.Leave();
    }
}
