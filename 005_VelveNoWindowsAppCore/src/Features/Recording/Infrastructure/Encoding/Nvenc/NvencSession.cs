using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;

/// <summary>
/// One open NVENC session, driven from the recorder's capture thread: open, query, configure,
/// register the input ring, then submit frames and lock the finished bitstreams into a sink.
///
/// <c>NV_ENC_LOCK_BITSTREAM.doNotWait == 0</c>, so <c>NvEncLockBitstream</c> blocks until its
/// own output is complete.
///
/// Threading: the per-frame methods and teardown run on the thread that drives the captures.
/// Only the coordination is thread-safe: the fault is set once through Interlocked, the free
/// slots sit in a <c>ConcurrentQueue</c>, and <see cref="DeviceGuard"/> serializes the native
/// calls that share the D3D11 immediate context.
/// </summary>
internal sealed class NvencSession : IDisposable
{
    // Which device lock a site takes, for the per-site hold timing. Named in the output line.
    public enum DeviceLockSite { Convert, Repeat, Map, Encode, Unmap }

    // A bitstream lock that waits longer than one 60 Hz frame period counts as slow.
    private static readonly long SlowLockTicks = Stopwatch.Frequency / 60; // ~16.7 ms

    /// <summary>
    /// Raised at most once, on whichever thread records the first fault.
    /// </summary>
    public event Action<string>? Faulted;

    private readonly INvEncApi _api;
    private readonly ILogger _logger;
    private nint _session;
    private NvEncStruct _config = null!;
    private NvEncStruct _init = null!;
    private NvencEncodeSettings? _settings;
    /// <summary>
    /// Index is the ring slot; empty until RegisterInputs, and an empty array means not registered.
    /// </summary>
    private nint[] _registered = [];
    // One registration per ring texture, made once in RegisterInputs. A slot is held by a
    // refcount while it is in use, mapped on its first submit and unmapped once the last
    // picture using that mapping has been recycled.
    private int[] _slotRefs = [];
    private nint[] _slotMapped = [];
    /// <summary>
    /// Count of queued pictures using the slot's current mapping; the mapping is released when it
    /// reaches zero.
    /// </summary>
    private int[] _slotMapUsers = [];
    private readonly ConcurrentQueue<int> _freeSlots = new();
    private nint[] _bitstreamBuffers = [];
    /// <summary>
    /// Not thread-safe, so only the submitting thread may touch it.
    /// </summary>
    private readonly Queue<nint> _freeBitstreams = new();

    private NvencOutputQueue<PendingPicture>? _output;
    private NvEncStruct _picParams = null!, _mapParams = null!, _lockParams = null!;

    // Hold-time telemetry per device lock, written under the lock itself,
    // read by the run summary. Total + count gives the mean, max is the worst single hold.
    // Indexed by the <see cref="DeviceLockSite"/> the call runs under -- one lock, five sites.
    private const int LockSiteCount = 5;
    private readonly long[] _lockHoldTicksTotal = new long[LockSiteCount];
    private readonly long[] _lockHoldTicksMax = new long[LockSiteCount];
    private readonly long[] _lockHolds = new long[LockSiteCount];

    // The bound a single produced bitstream can reach: the larger of the configured buffer size
    // and width*height*3 for the session's frame size.
    private uint _maxPlausibleBitstreamBytes;

    // Fault: first one wins, everything after is discarded, so the write is Interlocked.
    private volatile string? _fault;
    /// <summary>
    /// 0 until the first fault, then 1 forever; the compare-exchange on it decides which fault
    /// wins.
    /// </summary>
    private int _faultSet;

    private long _framesSubmitted;
    private long _framesWritten;
    private long _bytesWritten;
    private long _framesDroppedNoBitstream;
    private long _needMoreInputReturns;
    /// <summary>
    /// Written only by the submitting thread, so a plain compare-and-store is enough.
    /// </summary>
    private int _maxInFlight;
    private long _slowLocks;
    private long _lockWaitTicksTotal;
    private long _locks;

    // Submit-to-mux latency per written frame, in Stopwatch ticks: SubmittedAt is read when
    // the session accepts the frame, and the drain measures against it when the bitstream
    // is written.
    private long _latencyTicksTotal;
    private long _latencySamples;
    private long _latencyTicksMax;

    /// <summary>
    /// Wrap a native call on the shared D3D11 immediate context and its session.
    /// Returns null when nothing was installed, and callers must treat that as unguarded.
    /// </summary>
    public Func<IDisposable>? DeviceGuard { get; set; }

    /// <summary>
    /// When no DeviceGuard is set this returns null; using(null) is a no-op, so the call runs
    /// unguarded and nothing is timed.
    /// </summary>
    public IDisposable? Guard(DeviceLockSite site)
    {
        IDisposable? inner = DeviceGuard?.Invoke();
        return inner == null ? null : new TimedGuard(this, site, inner);
    }

    /// <summary>The worst single hold of the device lock, any site. The per-site breakdown
    /// is in <see cref="DeviceLockSummary"/>.</summary>
    public double DeviceLockMaxMs
    {
        get
        {
            long max = 0;
            for (int i = 0; i < LockSiteCount; i++) max = Math.Max(max, Interlocked.Read(ref _lockHoldTicksMax[i]));
            // Converts raw Stopwatch ticks, not TimeSpan ticks, to milliseconds.
            return Stopwatch.GetElapsedTime(0, max).TotalMilliseconds;
        }
    }

    /// <summary>Per-site device-lock hold telemetry, for the run summary. Mean and worst hold per
    /// site, so a slow run can be attributed to the lock it blocked on.</summary>
    public string DeviceLockSummary
    {
        get
        {
            var parts = new List<string>(LockSiteCount);
            for (int i = 0; i < LockSiteCount; i++)
            {
                long n = Interlocked.Read(ref _lockHolds[i]);
                if (n == 0) continue;
                // Mean in ticks: total 50 000 over 10 holds gives 5 000 ticks before conversion.
                double avgMs = Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _lockHoldTicksTotal[i]) / n).TotalMilliseconds;
                double maxMs = Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _lockHoldTicksMax[i])).TotalMilliseconds;
                parts.Add($"{((DeviceLockSite)i).ToString().ToLowerInvariant()} {n}x avg {avgMs:F2} / max {maxMs:F1} ms");
            }
            // Sites never taken are left out; with none at all the summary says so.
            return parts.Count == 0 ? "not taken" : string.Join(", ", parts);
        }
    }

    /// <summary>
    /// Called from TimedGuard.Dispose, so it may run on whichever thread held the lock.
    /// </summary>
    private void RecordHold(DeviceLockSite site, long ticks)
    {
        int s = (int)site;
        Interlocked.Increment(ref _lockHolds[s]);
        Interlocked.Add(ref _lockHoldTicksTotal[s], ticks);
        // No Interlocked.Max in this target, so a CAS loop.
        long prior, seen;
        // Retries only while this hold still beats the stored max; a larger concurrent write ends
        // the loop.
        do
        {
            seen = ticks;
            prior = Interlocked.Read(ref _lockHoldTicksMax[s]);
        } while (seen > prior && Interlocked.CompareExchange(ref _lockHoldTicksMax[s], ticks, prior) != prior);
    }

    /// <summary>RAII timing around one device-lock section: records the hold on dispose, then
    /// releases the inner lock.</summary>
    private sealed class TimedGuard : IDisposable
    {
        private readonly NvencSession _owner;
        private readonly DeviceLockSite _site;
        private readonly IDisposable _inner;
        private readonly long _heldSince;

        public TimedGuard(NvencSession owner, DeviceLockSite site, IDisposable inner)
        {
            _owner = owner;
            _site = site;
            _inner = inner;
            _heldSince = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            // Hold time is recorded before release, so it covers only the guarded call, not the
            // wait to acquire.
            _owner.RecordHold(_site, Stopwatch.GetTimestamp() - _heldSince);
            _inner.Dispose();
        }
    }

    public NvencSession(INvEncApi api, ILogger logger)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string? Fault => _fault;
    public bool IsOpen => _session != 0;
    public NvencEncodeSettings? Settings => _settings;
    public int FreeSlots => _freeSlots.Count;
    public int InFlight => _output?.InFlight ?? 0;
    public long FramesSubmitted => Interlocked.Read(ref _framesSubmitted);
    public long FramesWritten => Interlocked.Read(ref _framesWritten);
    public long BytesWritten => Interlocked.Read(ref _bytesWritten);

    /// <summary>A frame NVENC never got because no output buffer was free. Skipped, not
    /// stalled.</summary>
    public long FramesDroppedNoBitstream => Interlocked.Read(ref _framesDroppedNoBitstream);
    public long NeedMoreInputReturns => Interlocked.Read(ref _needMoreInputReturns);
    public int MaxInFlight => Volatile.Read(ref _maxInFlight);
    public long SlowLocks => Interlocked.Read(ref _slowLocks);
    public double LockWaitAvgMs
    {
        get
        {
            long n = Interlocked.Read(ref _locks);
            // No lock taken yet reads as 0 rather than dividing by zero.
            return n <= 0 ? 0 : Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _lockWaitTicksTotal) / n).TotalMilliseconds;
        }
    }

    public double EncodeLatencyAvgMs
    {
        get
        {
            long n = Interlocked.Read(ref _latencySamples);
            return n <= 0 ? 0 : Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _latencyTicksTotal) / n).TotalMilliseconds;
        }
    }

    public double EncodeLatencyMaxMs => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _latencyTicksMax)).TotalMilliseconds;

    /// <summary>
    /// Open a session on the recorder's own D3D11 device. <paramref name="d3d11Device"/> is a
    /// borrowed interface pointer.
    /// </summary>
    public void Open(nint d3d11Device)
    {
        if (_session != 0) throw new InvalidOperationException("The NVENC session is already open");
        // The whole session struct is created per call and disposed after the open.
        using var open = NvEncStruct.Create(NvEncLayout.NV_ENC_OPEN_ENCODE_SESSION_EX_PARAMS.Size, NvEncLayout.Versions.NV_ENC_OPEN_ENCODE_SESSION_EX_PARAMS_VER);
        open.Set(NvEncLayout.NV_ENC_OPEN_ENCODE_SESSION_EX_PARAMS.deviceType, 0);                 // deviceType: DirectX
        open.Set(NvEncLayout.NV_ENC_OPEN_ENCODE_SESSION_EX_PARAMS.device, d3d11Device);       // device
        open.Set(NvEncLayout.NV_ENC_OPEN_ENCODE_SESSION_EX_PARAMS.apiVersion, NvEncLayout.Versions.NVENCAPI_VERSION);        // apiVersion
        NvEncStatus st = _api.OpenEncodeSessionEx(open.Pointer, out nint session);
        // No error string here: GetLastErrorString needs a session, and this one never opened.
        if (st != NvEncStatus.NV_ENC_SUCCESS) throw new NvEncException("NvEncOpenEncodeSessionEx", st, null);
        _session = session;
    }

    /// <summary>Is this codec GUID in the driver's encode-GUID list? Separate from the capability
    /// bits.</summary>
    public bool ListsCodec(Guid codecGuid)
    {
        RequireOpen();
        // Room for at most 64 GUIDs; a larger count from the driver is clipped below.
        Span<Guid> written = stackalloc Guid[64];
        uint n;
        Check("NvEncGetEncodeGUIDs", _api.GetEncodeGuids(_session, written, out n));
        // Clamp so a count above 64 never reads past the stack buffer.
        int returned = (int)Math.Min(n, (uint)written.Length);
        for (int i = 0; i < returned; i++) if (written[i] == codecGuid) return true;
        return false;
    }

    /// <summary>Ask the driver what it will encode -- the capabilities a codec is checked against
    /// before it is committed to.</summary>
    public NvencCapabilities QueryCapabilities(Guid codecGuid, bool codecListed)
    {
        RequireOpen();
        return NvencCapabilities.Query(_api, _session, codecGuid, codecListed);
    }

    /// <summary>
    /// Load the preset configuration, apply the settings, initialize the encoder, create the
    /// bitstream output buffers and the work structs. Everything after this is per frame.
    /// </summary>
    public void Configure(NvencEncodeSettings settings)
    {
        RequireOpen();
        if (_settings != null) throw new InvalidOperationException("The NVENC session is already configured");

        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        // Output delay is fixed here for the session; it controls when bitstreams are locked.
        _output = new NvencOutputQueue<PendingPicture>(settings.OutputDelay);
        // A NV12 frame is width*height for luma and half that again for chroma; times two as margin.
        _maxPlausibleBitstreamBytes = (uint)Math.Max(settings.BitstreamBufferBytes, (long)settings.Width * settings.Height * 3);

        _config = new NvEncStruct(NvEncLayout.NV_ENC_CONFIG.Size);
        _init = new NvEncStruct(NvEncLayout.NV_ENC_INITIALIZE_PARAMS.Size);
        using (var presetConfig = NvEncStruct.Create(NvEncLayout.NV_ENC_PRESET_CONFIG.Size, NvEncLayout.Versions.NV_ENC_PRESET_CONFIG_VER))
        {
            // The preset result is copied from offset 8, where the inner config begins, into the
            // 3584-byte config.
            presetConfig.Set(NvEncLayout.NV_ENC_PRESET_CONFIG.presetCfg, NvEncLayout.Versions.NV_ENC_CONFIG_VER);   // the preset config's inner struct version
            Check("NvEncGetEncodePresetConfigEx", _api.GetEncodePresetConfigEx(_session, settings.CodecGuid, settings.PresetGuid, settings.Tuning, presetConfig.Pointer));
            // Must come before Apply, which edits the preset values rather than starting from
            // zeros.
            presetConfig.AsSpan().Slice(NvEncLayout.NV_ENC_PRESET_CONFIG.presetCfg, NvEncLayout.NV_ENC_CONFIG.Size).CopyTo(_config.AsSpan());
        }

        // The encoder is initialized only after the settings are applied to both structs.
        NvencSessionConfig.Apply(settings, _config, _init);

        Check("NvEncInitializeEncoder", _api.InitializeEncoder(_session, _init.Pointer));

        // Output buffers. A bitstream is only re-submitted after its lock returns, so the driver
        // is never handed a buffer that still holds a frame that has not been read out.
        int buffers = settings.BitstreamBufferCount;
        _bitstreamBuffers = new nint[buffers];
        using (var create = NvEncStruct.Create(NvEncLayout.NV_ENC_CREATE_BITSTREAM_BUFFER.Size, NvEncLayout.Versions.NV_ENC_CREATE_BITSTREAM_BUFFER_VER))
        {
            for (int i = 0; i < buffers; i++)
            {
                // Reset on every pass so no output from the previous buffer remains in the struct.
                create.Clear(NvEncLayout.Versions.NV_ENC_CREATE_BITSTREAM_BUFFER_VER);
                create.Set(NvEncLayout.NV_ENC_CREATE_BITSTREAM_BUFFER.size, (uint)settings.BitstreamBufferBytes);   // size
                create.Set(NvEncLayout.NV_ENC_CREATE_BITSTREAM_BUFFER.memoryHeap, 0);                                      // memoryHeap
                Check("NvEncCreateBitstreamBuffer", _api.CreateBitstreamBuffer(_session, create.Pointer));
                _bitstreamBuffers[i] = create.Get<nint>(NvEncLayout.NV_ENC_CREATE_BITSTREAM_BUFFER.bitstreamBuffer);           // bitstreamBuffer
                // Every created buffer starts free; Recycle is the only path that returns one.
                _freeBitstreams.Enqueue(_bitstreamBuffers[i]);
            }
        }

        _picParams = new NvEncStruct(NvEncLayout.NV_ENC_PIC_PARAMS.Size);
        _mapParams = new NvEncStruct(NvEncLayout.NV_ENC_MAP_INPUT_RESOURCE.Size);
        _lockParams = new NvEncStruct(NvEncLayout.NV_ENC_LOCK_BITSTREAM.Size);
    }

    /// <summary>
    /// Register every ring entry's D3D texture with the driver once, at stream start. Per frame
    /// only the slot index comes through; the texture is mapped on its first submit.
    /// </summary>
    public void RegisterInputs(ReadOnlySpan<nint> nv12Textures)
    {
        RequireConfigured();
        // Registering twice would leak the first set of registrations.
        if (_registered.Length != 0) throw new InvalidOperationException("The input ring is already registered");
        var settings = _settings!;
        // The ring size is fixed by the settings; a mismatch is rejected before anything is
        // registered.
        if (nv12Textures.Length != settings.InputRingSize)
            throw new ArgumentException($"expected {settings.InputRingSize} input textures (the session's ring), got {nv12Textures.Length}", nameof(nv12Textures));

        var registered = new nint[nv12Textures.Length];
        // Published before the loop so Teardown can unregister the entries registered before a
        // failure.
        _registered = registered;
        _slotRefs = new int[nv12Textures.Length];
        _slotMapped = new nint[nv12Textures.Length];
        _slotMapUsers = new int[nv12Textures.Length];
        using var reg = NvEncStruct.Create(NvEncLayout.NV_ENC_REGISTER_RESOURCE.Size, NvEncLayout.Versions.NV_ENC_REGISTER_RESOURCE_VER);
        for (int i = 0; i < nv12Textures.Length; i++)
        {
            reg.Clear(NvEncLayout.Versions.NV_ENC_REGISTER_RESOURCE_VER);
            reg.Set(NvEncLayout.NV_ENC_REGISTER_RESOURCE.resourceType, 0);                          // resourceType: DirectX
            reg.Set(NvEncLayout.NV_ENC_REGISTER_RESOURCE.width, (uint)settings.Width);       // width
            reg.Set(NvEncLayout.NV_ENC_REGISTER_RESOURCE.height, (uint)settings.Height);     // height
            reg.Set(NvEncLayout.NV_ENC_REGISTER_RESOURCE.pitch, 0u);                        // pitch
            reg.Set(NvEncLayout.NV_ENC_REGISTER_RESOURCE.subResourceIndex, 0u);                        // subResourceIndex
            reg.Set(NvEncLayout.NV_ENC_REGISTER_RESOURCE.resourceToRegister, nv12Textures[i]);           // resourceToRegister
            reg.Set(NvEncLayout.NV_ENC_REGISTER_RESOURCE.bufferFormat, 1);                         // bufferFormat: NV12
            reg.Set(NvEncLayout.NV_ENC_REGISTER_RESOURCE.bufferUsage, 0);                         // bufferUsage: input image
            Check("NvEncRegisterResource", _api.RegisterResource(_session, reg.Pointer));
            registered[i] = reg.Get<nint>(NvEncLayout.NV_ENC_REGISTER_RESOURCE.registeredResource);      // registeredResource
            // A slot becomes acquirable only after its registration has succeeded.
            _freeSlots.Enqueue(i);
        }
    }

    /// <summary>
    /// Claim a free ring slot, marking it held, and return its index. False when every slot is
    /// held; the caller then drops the frame.
    /// </summary>
    public bool TryAcquireSlot(out int slot)
    {
        RequireRegistered();
        // Lock-free claim; an empty queue means every slot is held and the frame is dropped.
        if (!_freeSlots.TryDequeue(out slot)) return false;
        _slotRefs[slot] = 1;
        return true;
    }

    /// <summary>
    /// Add one holder to a held slot's refcount, on behalf of work that keeps the slot past the
    /// submit. The last release returns the slot.
    /// </summary>
    public void RetainSlot(int slot)
    {
        RequireRegistered();
        if ((uint)slot >= (uint)_registered.Length) throw new ArgumentOutOfRangeException(nameof(slot));
        // Retaining a free slot would give a slot that is also in the free queue a holder.
        if (_slotRefs[slot] <= 0) throw new InvalidOperationException($"slot {slot} is free; only a held slot can be retained");
        _slotRefs[slot]++;
    }

    /// <summary>
    /// Release a held slot on behalf of a <see cref="RetainSlot"/> holder.
    /// </summary>
    public void ReleaseSlot(int slot)
    {
        RequireRegistered();
        if ((uint)slot >= (uint)_registered.Length) throw new ArgumentOutOfRangeException(nameof(slot));
        if (_slotRefs[slot] <= 0) throw new InvalidOperationException($"slot {slot} is already free");
        DropSlotRef(slot);
    }

    /// <summary>
    /// Drop one holder of a slot, returning it to circulation on the last. This is the single path
    /// that re-queues a slot, and it re-queues only while nothing holds it.
    /// </summary>
    private void DropSlotRef(int slot)
    {
        // Re-queues exactly once per hold cycle; an extra decrement would queue a slot twice.
        if (--_slotRefs[slot] == 0) _freeSlots.Enqueue(slot);
    }

    /// <summary>The current holder count of a slot.</summary>
    internal int SlotRefs(int slot) => _slotRefs[slot];

    /// <summary>
    /// Submit the NV12 frame already written into the registered ring texture at
    /// <paramref name="slot"/>. The slot must be held (see <see cref="TryAcquireSlot"/>).
    /// </summary>
    public NvencSubmitResult Submit(int slot, INvencBitstreamSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        RequireRegistered();
        if ((uint)slot >= (uint)_registered.Length) throw new ArgumentOutOfRangeException(nameof(slot));
        // The submit consumes one holder: every path below either drops it or hands it to a
        // PendingPicture.
        if (_slotRefs[slot] <= 0) throw new InvalidOperationException($"slot {slot} is not held; acquire or retain it before submitting");

        // A faulted session does no more device work; the frame is lost.
        if (_fault != null)
        {
            DropSlotRef(slot);
            return NvencSubmitResult.Faulted;
        }

        // A bitstream is dequeued before mapping, so the mapping failure path must re-queue it.
        if (!_freeBitstreams.TryDequeue(out nint bitstream))
        {
            // No output buffer free: the frame is dropped rather than blocking the thread that
            // submits it.
            DropSlotRef(slot);
            Interlocked.Increment(ref _framesDroppedNoBitstream);
            return NvencSubmitResult.DroppedNoBitstream;
        }

        // Map the registered texture on first use only and keep the mapping while pictures on
        // this slot use it.
        NvEncStatus st;
        // Later pictures on an already mapped slot reuse the stored mapping.
        if (_slotMapUsers[slot] == 0)
        {
            var map = _mapParams;
            map.Clear(NvEncLayout.Versions.NV_ENC_MAP_INPUT_RESOURCE_VER);
            map.Set(NvEncLayout.NV_ENC_MAP_INPUT_RESOURCE.registeredResource, _registered[slot]);         // registeredResource
            using (Guard(DeviceLockSite.Map)) st = _api.MapInputResource(_session, map.Pointer);
            if (st != NvEncStatus.NV_ENC_SUCCESS)
            {
                DropSlotRef(slot);
                _freeBitstreams.Enqueue(bitstream);
                RaiseFault("NvEncMapInputResource", st);
                return NvencSubmitResult.Faulted;
            }
            _slotMapped[slot] = map.Get<nint>(NvEncLayout.NV_ENC_MAP_INPUT_RESOURCE.mappedResource);  // mappedResource
        }
        // Counted even if the encode below fails: the picture is still queued, so Recycle later
        // balances it.
        _slotMapUsers[slot]++;
        nint mapped = _slotMapped[slot];

        // Zero-based and gapless over accepted frames; frames dropped above take no index.
        long frameIndex = Interlocked.Increment(ref _framesSubmitted) - 1;

        var settings = _settings!;
        var pic = _picParams;
        pic.Clear(NvEncLayout.Versions.NV_ENC_PIC_PARAMS_VER);
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.inputWidth, (uint)settings.Width);           // inputWidth
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.inputHeight, (uint)settings.Height);          // inputHeight
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.inputPitch, 0u);                            // inputPitch
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.encodePicFlags, 0u);                            // encodePicFlags
        // The frame index is cast to 32 bits; the 64-bit timestamp keeps the full count.
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.frameIdx, (uint)frameIndex);              // frameIdx
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.inputTimeStamp, (ulong)frameIndex);             // inputTimeStamp
        // Durations come from the frame rate: one tick per frame.
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.inputDuration, 1ul);                           // inputDuration
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.inputBuffer, mapped);                        // inputBuffer
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.outputBitstream, bitstream);                     // outputBitstream
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.bufferFmt, 1);                             // bufferFmt: NV12
        pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.pictureStruct, 1);                             // pictureStruct: frame

        using (Guard(DeviceLockSite.Encode)) st = _api.EncodePicture(_session, pic.Pointer);

        // Recorded by what the driver returned.
        var output = _output!;
        output.Submitted(new PendingPicture(slot, mapped, bitstream, frameIndex, Stopwatch.GetTimestamp()),
                         encodeReturnedSuccess: st == NvEncStatus.NV_ENC_SUCCESS);

        if (output.InFlight > _maxInFlight) _maxInFlight = output.InFlight;

        if (st == NvEncStatus.NV_ENC_ERR_NEED_MORE_INPUT)
        {
            // NVENC needs more input before it emits; not an error.
            // The picture stays pending -- its bitstream drains once a later frame completes it.
            Interlocked.Increment(ref _needMoreInputReturns);
        }
        else if (st != NvEncStatus.NV_ENC_SUCCESS)
        {
            RaiseFault("NvEncEncodePicture", st);
            // Returns before draining; the queued pictures are recycled by a later drain or by
            // teardown.
            return NvencSubmitResult.Faulted;
        }

        // Only pictures past the output delay are locked here; the rest wait for later frames or
        // Flush.
        DrainLockable(flushing: false, sink);
        // A write failure inside the drain faults without an NVENC status -- report it as a fault,
        // not as a success.
        return _fault != null ? NvencSubmitResult.Faulted : NvencSubmitResult.Submitted;
    }

    /// <summary>End of stream: feed EOS, then lock every bitstream it completes and write it.</summary>
    public void Flush(INvencBitstreamSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        // Nothing to flush before Configure or after Teardown.
        if (_output == null || _session == 0) return;

        // After a fault no EOS is sent, but the drain below still recycles whatever is ready.
        if (_fault == null)
        {
            var pic = _picParams;
            pic.Clear(NvEncLayout.Versions.NV_ENC_PIC_PARAMS_VER);
            // Only the flag is set; the rest of the struct is zeroed by Clear.
            pic.Set(NvEncLayout.NV_ENC_PIC_PARAMS.encodePicFlags, 8u);                        // encodePicFlags: EOS
            NvEncStatus st = _api.EncodePicture(_session, pic.Pointer);
            if (st == NvEncStatus.NV_ENC_SUCCESS)
                _output.Flush();
            else
                RaiseFault("NvEncEncodePicture(EOS)", st);
        }

        // The flushing flag lifts the output-delay gate so every ready picture is taken.
        DrainLockable(flushing: true, sink);
    }

    /// <summary>
    /// Lock, write and unlock bitstreams until the output queue yields no more lockable ones.
    /// A bitstream is only taken once more pictures than the output delay are in flight, or
    /// while flushing. Once the session has faulted, pictures are only recycled.
    /// </summary>
    private unsafe void DrainLockable(bool flushing, INvencBitstreamSink sink)
    {
        var output = _output!;
        var lockParams = _lockParams;

        while (output.TryTakeLockable(flushing, out PendingPicture done))
        {
            // Faulted: no device calls, only return the slot and buffer.
            if (_fault != null) { Recycle(done); continue; }

            lockParams.Clear(NvEncLayout.Versions.NV_ENC_LOCK_BITSTREAM_VER);
            lockParams.Set(NvEncLayout.NV_ENC_LOCK_BITSTREAM.outputBitstream, done.Bitstream);      // outputBitstream
            lockParams.SetBits(NvEncLayout.NV_ENC_LOCK_BITSTREAM.doNotWait, 0u);
            long waitStart = Stopwatch.GetTimestamp();
            // Blocks until this bitstream is complete, so the wait time is encode time still
            // outstanding.
            NvEncStatus st = _api.LockBitstream(_session, lockParams.Pointer);
            long waited = Stopwatch.GetTimestamp() - waitStart;
            Interlocked.Add(ref _lockWaitTicksTotal, waited);
            Interlocked.Increment(ref _locks);
            // Example: at Frequency 10 000 000 the threshold is 166 666 ticks, about 16.7 ms.
            if (waited > SlowLockTicks) Interlocked.Increment(ref _slowLocks);
            if (st != NvEncStatus.NV_ENC_SUCCESS)
            {
                RaiseFault("NvEncLockBitstream", st);
                Recycle(done);
                // A failed lock is not unlocked; its resources are still recycled.
                continue;
            }

            uint size = lockParams.Get<uint>(NvEncLayout.NV_ENC_LOCK_BITSTREAM.bitstreamSizeInBytes);       // bitstreamSizeInBytes
            nint ptr = lockParams.Get<nint>(NvEncLayout.NV_ENC_LOCK_BITSTREAM.bitstreamBufferPtr);        // bitstreamBufferPtr
            ulong timeStamp = lockParams.Get<ulong>(NvEncLayout.NV_ENC_LOCK_BITSTREAM.outputTimeStamp); // outputTimeStamp
            // The ceiling is from the frame's own size (computed in Configure).
            if (size > _maxPlausibleBitstreamBytes)
                RaiseFault("NvEncLockBitstream", new InvalidOperationException($"bitstreamSizeInBytes {size} exceeds the plausible ceiling {_maxPlausibleBitstreamBytes}"));
            else if (size == 0 || ptr == 0)
                RaiseFault("NvEncLockBitstream", new InvalidOperationException($"bitstreamSizeInBytes {size}, bitstreamBufferPtr 0x{ptr:X}"));

            // A size fault skips the write but still unlocks and recycles the buffer.
            if (_fault == null)
            {
                try
                {
                    sink.WriteFrame(new ReadOnlySpan<byte>((void*)ptr, (int)size), timeStamp);
                    Interlocked.Add(ref _bytesWritten, size);
                    Interlocked.Increment(ref _framesWritten);
                    long latency = Stopwatch.GetTimestamp() - done.SubmittedAt;
                    Interlocked.Add(ref _latencyTicksTotal, latency);
                    Interlocked.Increment(ref _latencySamples);
                    // Read-then-exchange is not atomic; only the submitting thread writes here, so
                    // it holds.
                    if (latency > Interlocked.Read(ref _latencyTicksMax)) Interlocked.Exchange(ref _latencyTicksMax, latency);
                }
                catch (Exception ex)
                {
                    // A sink failure faults the session; later pictures are then only recycled.
                    RaiseFault("mux write", ex);
                }
            }

            // Unlocked after any sink outcome so the buffer can be reused.
            st = _api.UnlockBitstream(_session, done.Bitstream);
            if (st != NvEncStatus.NV_ENC_SUCCESS) RaiseFault("NvEncUnlockBitstream", st);
            Recycle(done);
        }
    }

    /// <summary>
    /// Return a finished picture's resources: unmap the slot once its last picture is done, drop
    /// the picture's hold on the slot, and put the bitstream back -- a buffer must never be
    /// stranded.
    /// </summary>
    private void Recycle(PendingPicture p)
    {
        if (p.Mapped != 0)
        {
            // Unmapped only when the last picture on this mapping is done.
            if (p.Slot >= 0 && --_slotMapUsers[p.Slot] == 0)
            {
                NvEncStatus st;
                using (Guard(DeviceLockSite.Unmap))
                    st = _api.UnmapInputResource(_session, p.Mapped);
                // Cleared so the next submit on this slot maps afresh.
                _slotMapped[p.Slot] = 0;
                if (st != NvEncStatus.NV_ENC_SUCCESS) RaiseFault("NvEncUnmapInputResource", st);
            }
        }
        // If a retained holder still holds the slot the count stays positive and nothing is
        // re-queued here.
        if (p.Slot >= 0) DropSlotRef(p.Slot);
        // Bitstream returns last, after the slot bookkeeping, and always when non-zero.
        if (p.Bitstream != 0) _freeBitstreams.Enqueue(p.Bitstream);
    }

    /// <summary>
    /// Record the first fault, log it and raise <see cref="Faulted"/>; later faults are discarded.
    /// </summary>
    public void RaiseFault(string call, Exception ex)
    {
        // First caller wins; later faults, from any thread, are not logged or raised.
        if (Interlocked.CompareExchange(ref _faultSet, 1, 0) != 0) return;
        string message = $"{call} failed: {ex.Message}";
        _fault = message;
        _logger.LogError(ex, "[nvenc] {Call} failed", call);
        Faulted?.Invoke(message);
    }

    private void RaiseFault(string call, NvEncStatus status)
    {
        if (Interlocked.CompareExchange(ref _faultSet, 1, 0) != 0) return;
        // Error text is read from the live session, so this must run before Teardown.
        string message = $"{call} failed: {status} ({_api.GetLastErrorString(_session)})";
        _fault = message;
        _logger.LogError("[nvenc] {Message}", message);
        Faulted?.Invoke(message);
    }

    /// <summary>
    /// Release every session-side resource. Safe to call more than once.
    /// </summary>
    public void Teardown()
    {
        try
        {
            if (_session != 0)
            {
                // Drained pictures are not recycled; their mappings are undone by the loop below
                // instead.
                _output?.DrainAll();

                for (int i = 0; i < _slotMapped.Length; i++)
                {
                    // Native statuses are ignored here; only a thrown exception is logged.
                    if (_slotMapped[i] != 0) _api.UnmapInputResource(_session, _slotMapped[i]);
                    _slotMapped[i] = 0;
                    _slotMapUsers[i] = 0;
                }
                foreach (nint r in _registered)
                    if (r != 0) _api.UnregisterResource(_session, r);
                foreach (nint b in _bitstreamBuffers)
                    if (b != 0) _api.DestroyBitstreamBuffer(_session, b);
                // The encoder is destroyed last, after the resources created on it.
                _api.DestroyEncoder(_session);
                _session = 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[nvenc] Native teardown reported an error");
        }

        // Managed state is cleared even if native teardown threw, so a second call finds nothing
        // to free.
        _registered = [];
        _bitstreamBuffers = [];
        _freeSlots.Clear();
        _freeBitstreams.Clear();
        _output = null;
        _picParams?.Dispose(); _picParams = null!;
        _mapParams?.Dispose(); _mapParams = null!;
        _lockParams?.Dispose(); _lockParams = null!;
        _init?.Dispose(); _init = null!;
        _config?.Dispose(); _config = null!;
    }

    public void Dispose() => Teardown();

    private void Check(string call, NvEncStatus status)
    {
        // The error string is fetched only while a session exists.
        if (status != NvEncStatus.NV_ENC_SUCCESS) throw new NvEncException(call, status, _session != 0 ? _api.GetLastErrorString(_session) : null);
    }

    private void RequireOpen()
    {
        if (_session == 0) throw new InvalidOperationException("The NVENC session is not open");
    }

    private void RequireConfigured()
    {
        RequireOpen();
        if (_settings == null || _output == null) throw new InvalidOperationException("The NVENC session is not configured");
    }

    private void RequireRegistered()
    {
        RequireConfigured();
        if (_registered.Length == 0) throw new InvalidOperationException("The NVENC input ring is not registered");
    }

    private readonly record struct PendingPicture(int Slot, nint Mapped, nint Bitstream, long FrameIndex, long SubmittedAt);
}
