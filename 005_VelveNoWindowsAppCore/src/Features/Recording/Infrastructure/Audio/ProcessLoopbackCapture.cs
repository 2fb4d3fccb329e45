/*
 * Runs a dedicated capture thread that activates a per-process loopback audio client through
 * ActivateAudioInterfaceAsync. The thread sets the client up for event-driven, shared-mode capture
 * in this object's fixed PCM format, then raises DataAvailable with a
 * ProcessLoopbackPacketEventArgs for each engine packet. StartRecording creates the auto-reset
 * event and the thread. StopRecording only sets the volatile stop flag and signals the event, so
 * the thread itself releases the COM objects, native memory and event in its finally. That finally
 * also settles the Started and first-packet tasks and raises RecordingStopped last, with any fatal
 * exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using static VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio.ProcessLoopbackInterop;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Captures the audio of ONE process (plus optionally its descendant process tree)
/// using the <c>VAD\Process_Loopback</c> virtual device via
/// <c>ActivateAudioInterfaceAsync</c>. Exposes the NAudio <see cref="IWaveIn"/> shape
/// so the recording pipeline can treat it interchangeably with the mixed-device
/// <c>WasapiLoopbackCapture</c>.
///
/// The capture client is event-driven: the engine signals an event when packets are
/// ready, and every packet is stamped with the engine's reported capture instant,
/// converted to QPC ticks.
/// </summary>
internal sealed class ProcessLoopbackCapture : IWaveIn, IDisposable
{
    private readonly ILogger _logger;
    private readonly bool _includeProcessTree;

    /// <summary>
    /// Once set by StartRecording it stays set until Dispose, so an instance records at most once.
    /// </summary>
    private Thread? _captureThread;
    /// <summary>
    /// Handed to the engine through SetEventHandle and also set by StopRecording to wake the wait
    /// loop. Once the thread runs, the thread owns it and disposes it in its finally.
    /// </summary>
    private System.Threading.EventWaitHandle? _eventHandle;
    /// <summary>
    /// Volatile because StopRecording writes it on the caller's thread while the capture loop reads
    /// it on the capture thread.
    /// </summary>
    private volatile bool _stopping;
    private bool _disposed;

    /// <summary>
    /// Resolved with the converted QPC of the first packet not flagged with a timestamp error. It
    /// is faulted through Fail and canceled when the thread ends without one.
    /// </summary>
    private readonly TaskCompletionSource<long> _firstPacketQpc =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Backs Started. RunContinuationsAsynchronously keeps awaiters' continuations from running
    /// inline on the capture thread inside TrySetResult.
    /// </summary>
    private readonly TaskCompletionSource<bool> _started =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <param name="targetProcessId">PID to capture — the game's primary process.</param>
    /// <param name="includeProcessTree">
    /// true  → also audio produced by the process's descendant processes.
    /// false → ONLY the process's own audio, NO child processes.
    /// </param>
    public ProcessLoopbackCapture(int targetProcessId, ILogger logger, bool includeProcessTree = true)
    {
        // A zero or negative PID is rejected here instead of surfacing later as an activation
        // failure.
        if (targetProcessId <= 0) throw new ArgumentOutOfRangeException(nameof(targetProcessId));
        TargetProcessId = targetProcessId;
        _logger = logger;
        _includeProcessTree = includeProcessTree;
        // The capture thread reads this format both to build the WAVEFORMATEX passed to Initialize
        // and to size frames. 2 channels × 16 bits gives a BlockAlign of 4 bytes.
        WaveFormat = new WaveFormat(48_000, 16, 2);
    }

    public int TargetProcessId { get; }

    /// <summary>
    /// The output format: 48 kHz / 16-bit / stereo PCM, which the engine converts to.
    /// </summary>
    public WaveFormat WaveFormat { get; set; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    /// <summary>Completes once the capture thread has the engine running, or faults if activation failed.</summary>
    public Task Started => _started.Task;

    /// <summary>True on Windows 11 (build 20348+), where process-loopback activation is supported.</summary>
    public static bool IsSupportedOnThisOs()
        => ProcessAudioIsolationRequirement.IsSatisfied();

    public void StartRecording()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The thread field is never cleared after a stop, so even a stopped instance throws here.
        if (_captureThread is not null) throw new InvalidOperationException("Already recording");

        // Auto-reset so each signal releases one WaitOne, and the next wait blocks until the
        // engine or StopRecording signals again.
        _eventHandle = new System.Threading.EventWaitHandle(initialState: false,
            System.Threading.EventResetMode.AutoReset);
        _captureThread = new Thread(CaptureThreadProc)
        {
            Name = $"ProcessLoopbackCapture[{TargetProcessId}]",
            IsBackground = true,
            // Best-effort scheduler hint.
            Priority = ThreadPriority.Highest,
        };
        _captureThread.Start();
    }

    public void StopRecording()
    {
        if (_stopping) return;
        _stopping = true;
        // Wakes the bounded wait so the loop sees the flag at once. The null check covers calls
        // made before StartRecording or after the thread disposed the event.
        _eventHandle?.Set();
    }

    // CoInitializeEx: MTA for this thread (WASAPI + COM callback marshalling).
    [DllImport("ole32.dll")] private static extern int CoInitializeEx(nint pvReserved, int dwCoInit);
    [DllImport("ole32.dll")] private static extern void CoUninitialize();
    private const int COINIT_MULTITHREADED = 0x0;
    /// <summary>
    /// Returned when this thread already has a different apartment. Capture proceeds, but
    /// CoUninitialize is skipped because no reference was taken.
    /// </summary>
    private const int RPC_E_CHANGED_MODE = unchecked((int)0x80010106); // RPC_E_CHANGED_MODE

    private void CaptureThreadProc()
    {
        bool comInitialized = false;
        int hr = CoInitializeEx(0, COINIT_MULTITHREADED);
        // Any non-negative result, including an already-initialized one, counts as success and is
        // balanced by CoUninitialize in finally.
        if (hr >= 0) comInitialized = true;
        else if (hr != RPC_E_CHANGED_MODE)
        {
            // This path returns before the try block, so the event is disposed here rather than by
            // the finally.
            Fail(new COMException("CoInitializeEx failed", hr));
            _eventHandle?.Dispose();
            _eventHandle = null;
            return;
        }

        // Held in a local so teardown still reaches the event after the field is nulled.
        var evt = _eventHandle!;
        WasapiInterop.QueryPerformanceFrequency(out long qpcFrequency);

        IAudioClient? audioClient = null;
        IAudioCaptureClient? captureClient = null;
        Exception? fatal = null;
        nint activationParams = 0;
        nint propVariant = 0;
        nint waveFormat = 0;

        try
        {
            var act = new AudioClientActivationParams
            {
                ActivationType = AUDCLNT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
                TargetProcessId = (uint)TargetProcessId,
                ProcessLoopbackMode = _includeProcessTree
                    ? PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
                    : PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE,
            };
            // The struct is copied to unmanaged memory and wrapped in a VT_BLOB PROPVARIANT
            // pointing at it. Both blocks must stay valid through activation and are freed in
            // finally.
            int actSize = Marshal.SizeOf<AudioClientActivationParams>();
            activationParams = Marshal.AllocHGlobal(actSize);
            Marshal.StructureToPtr(act, activationParams, false);

            var prop = PropVariantBlob.ForBlob(activationParams, actSize);
            propVariant = Marshal.AllocHGlobal(Marshal.SizeOf<PropVariantBlob>());
            Marshal.StructureToPtr(prop, propVariant, false);

            var handler = new ActivationCompletionHandler();
            Guid iidAudioClient = IID_IAudioClient;
            hr = ActivateAudioInterfaceAsync(VirtualAudioDeviceProcessLoopback, ref iidAudioClient,
                                             propVariant, handler, out IActivateAudioInterfaceAsyncOperation op);
            if (hr < 0) throw new COMException("ActivateAudioInterfaceAsync failed", hr);

            // Honest IAsyncOperation wait with a hard 5s ceiling (no busy-wait).
            if (!handler.Wait(TimeSpan.FromSeconds(5)))
                throw new TimeoutException("Process loopback activation did not complete within 5s");

            // ActivateHr starts as E_FAIL, so a handler that never recorded a result also lands
            // here.
            if (handler.ActivateHr < 0 || handler.ActivatedInterface is null)
                throw new COMException($"Process loopback activation failed for PID {TargetProcessId}", handler.ActivateHr);

            // Keeps the operation object reachable until its result has been taken.
            GC.KeepAlive(op);
            audioClient = (IAudioClient)handler.ActivatedInterface;

            // A stop requested during activation ends the thread through the catch. Started then
            // faults with this exception, and RecordingStopped carries it.
            if (_stopping) throw new OperationCanceledException("Process loopback capture stopped during activation");

            // Loopback + event-driven + auto-convert to 48kHz/16/stereo PCM.
            waveFormat = AllocPcmWaveFormat(WaveFormat.SampleRate, WaveFormat.Channels, WaveFormat.BitsPerSample);
            hr = audioClient.Initialize(
                AUDCLNT_SHAREMODE_SHARED,
                AUDCLNT_STREAMFLAGS_LOOPBACK | AUDCLNT_STREAMFLAGS_EVENTCALLBACK |
                AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY,
                0, 0, // duration/periodicity ignored in event-driven shared mode
                waveFormat, audioSessionGuid: 0);
            if (hr < 0) throw new COMException("IAudioClient.Initialize (process loopback) failed", hr);

            // From here the engine signals evt whenever packets are queued.
            hr = audioClient.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle());
            if (hr < 0) throw new COMException("IAudioClient.SetEventHandle failed", hr);

            Guid iidCapture = IID_IAudioCaptureClient;
            hr = audioClient.GetService(ref iidCapture, out object captureObj);
            if (hr < 0) throw new COMException("IAudioClient.GetService(IAudioCaptureClient) failed", hr);
            captureClient = (IAudioCaptureClient)captureObj;

            hr = audioClient.Start();
            if (hr < 0) throw new COMException("IAudioClient.Start failed", hr);

            _logger.LogInformation("[ProcessLoopback] Capturing PID {Pid} (tree={Tree}) at {Rate}Hz/{Ch}ch/{Bits}bit",
                TargetProcessId, _includeProcessTree, WaveFormat.SampleRate, WaveFormat.Channels, WaveFormat.BitsPerSample);
            // Set only after Start succeeded, so awaiting Started confirms the engine is running.
            _started.TrySetResult(true);

            int bytesPerFrame = WaveFormat.BlockAlign;
            // With 4-byte frames at 48000 Hz this is 192000 bytes. It is enlarged below if a
            // packet is bigger.
            byte[] packetBuffer = new byte[bytesPerFrame * WaveFormat.SampleRate]; // ~1s headroom

            while (!_stopping)
            {
                // Wait for the engine's "packet ready" event (bounded for stop responsiveness).
                if (!evt.WaitOne(100)) continue;
                if (_stopping) break;

                // One signal can cover several packets, so the queue is drained until it reports
                // zero frames.
                while (!_stopping)
                {
                    hr = captureClient.GetNextPacketSize(out int nextPacketFrames);
                    if (hr < 0) throw new COMException("GetNextPacketSize failed", hr);
                    if (nextPacketFrames == 0) break;

                    hr = captureClient.GetBuffer(out nint data, out int framesAvailable, out int flags,
                                                 out _, out long qpcPosition);
                    if (hr < 0) throw new COMException("GetBuffer failed", hr);

                    // For example, 480 frames × 4 bytes gives 1920 bytes.
                    int byteCount = framesAvailable * bytesPerFrame;
                    bool silent = (flags & AUDCLNT_BUFFERFLAGS_SILENT) != 0;
                    bool timestampError = (flags & AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR) != 0;

                    if (byteCount > 0)
                    {
                        // The buffer only grows. Every DataAvailable receives this same array,
                        // overwritten by the next packet, so subscribers must copy data they keep.
                        if (packetBuffer.Length < byteCount)
                            packetBuffer = new byte[byteCount];

                        // For silent packets zeros are written instead of copying from the engine
                        // pointer.
                        if (silent) Array.Clear(packetBuffer, 0, byteCount);
                        else Marshal.Copy(data, packetBuffer, 0, byteCount);

                        // The engine reports the capture instant in 100-ns units; convert it
                        // to raw QPC ticks.
                        long qpc = TimeUnits.HnsToQpc(qpcPosition, qpcFrequency);

                        // Only the first packet without a timestamp error resolves the anchor.
                        // Flagged packets before it only log a warning, and later packets of
                        // either kind do neither.
                        if (!timestampError && !_firstPacketQpc.Task.IsCompleted)
                        {
                            _firstPacketQpc.TrySetResult(qpc);
                            _logger.LogInformation("[ProcessLoopback] First real packet: position {Hns} hns -> QPC {Qpc} (freq {Freq}), frames: {Frames}, flags: 0x{Flags:X}, silent: {Silent}",
                                qpcPosition, qpc, qpcFrequency, framesAvailable, flags, silent);
                        }
                        else if (timestampError && !_firstPacketQpc.Task.IsCompleted)
                        {
                            _logger.LogWarning("[ProcessLoopback] Packet carried AUDCLNT_BUFFERFLAGS_TIMESTAMP_ERROR; placed contiguously, not anchored on (frames: {Frames})",
                                framesAvailable);
                        }

                        // The bytes are already copied, so the engine buffer is returned before
                        // subscriber code runs. The event is raised synchronously on this thread,
                        // so a slow handler delays draining.
                        captureClient.ReleaseBuffer(framesAvailable);
                        DataAvailable?.Invoke(this, new ProcessLoopbackPacketEventArgs(packetBuffer, byteCount, framesAvailable, flags, qpc));
                    }
                    else
                    {
                        // A grab that yielded no bytes must still be released before the next
                        // GetBuffer.
                        captureClient.ReleaseBuffer(framesAvailable);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Kept for RecordingStopped. A normal stop leaves it null.
            fatal = ex;
            Fail(ex);
        }
        finally
        {
            // Stop is attempted even on a half-set-up client, and any exception from it is
            // swallowed so teardown continues.
            try { if (audioClient is not null) audioClient.Stop(); } catch { /* best-effort */ }
            // The capture client came from the audio client and is released first.
            if (captureClient is not null) Marshal.FinalReleaseComObject(captureClient);
            if (audioClient is not null) Marshal.FinalReleaseComObject(audioClient);
            if (waveFormat != 0) Marshal.FreeHGlobal(waveFormat);
            if (propVariant != 0) Marshal.FreeHGlobal(propVariant);
            if (activationParams != 0) Marshal.FreeHGlobal(activationParams);
            if (comInitialized) CoUninitialize();
            evt.Dispose();
            _eventHandle = null;
            // TrySet calls ignore completed tasks, so these only cancel what is still pending,
            // such as the first-packet task when capture stops before any usable packet.
            _started.TrySetCanceled();
            _firstPacketQpc.TrySetCanceled();
            // Raised last, on the capture thread, after all resources are released.
            RecordingStopped?.Invoke(this, new StoppedEventArgs(fatal));
        }
    }

    /// <summary>
    /// Faults both pending tasks so awaiters of Started or the first-packet anchor see the same
    /// exception that ended capture.
    /// </summary>
    private void Fail(Exception ex)
    {
        _logger.LogError(ex, "[ProcessLoopback] Capture for PID {Pid} failed", TargetProcessId);
        _started.TrySetException(ex);
        _firstPacketQpc.TrySetException(ex);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        StopRecording();

        var thread = _captureThread;
        // A Dispose called from the capture thread, e.g. inside a DataAvailable handler, would
        // deadlock on Join, so it is skipped. Otherwise the wait is capped at two seconds.
        if (thread is not null && !ReferenceEquals(Thread.CurrentThread, thread))
            thread.Join(TimeSpan.FromSeconds(2));
        _captureThread = null;

        // When a thread ran, its finally owns and disposes the event. Only otherwise is it
        // released here.
        if (thread is null)
        {
            _eventHandle?.Dispose();
            _eventHandle = null;
        }
    }
}
