using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Reflection;
using System.Runtime.InteropServices;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// One-shot capture of the target device's hardware QPC for its first packet.
/// Runs on its own capture thread, which initializes COM as MTA.
/// </summary>
internal sealed class HardwareQpcCapture : IDisposable
{
    // FFI to set COM model (Multithreaded Apartment)
    private const int COINIT_MULTITHREADED = 0; // MTA

    private readonly ILogger _logger;
    private readonly MMDevice _device;
    private AudioClient? _audioClient;
    private WasapiInterop.IAudioCaptureClient? _captureClient;
    private EventWaitHandle? _eventHandle;
    private Thread? _captureThread;
    private volatile bool _stopping;
    /// <summary>
    /// Continuations run asynchronously, so awaiters never resume on the capture thread while it
    /// still holds COM state.
    /// </summary>
    private readonly TaskCompletionSource<long> _qpcTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr pvReserved, int dwCoInit);

    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();

    public HardwareQpcCapture(MMDevice device, ILogger logger)
    {
        _device = device;
        _logger = logger;
    }

    public Task<long> CaptureFirstPacketQpcAsync(CancellationToken ct)
    {
        try
        {
            // The handle is created before the thread starts, which reads it from the field at
            // startup.
            _eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset);

            _captureThread = new Thread(CaptureThreadProc)
            {
                Name = "HardwareQpcCapture",
                IsBackground = true,
                Priority = ThreadPriority.Highest
            };
            _captureThread.Start();

            // Cancellation only sets the stop flag and signals the event; the capture thread does
            // its own teardown.
            ct.Register(Stop);

            return _qpcTcs.Task;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start hardware QPC capture");
            _qpcTcs.TrySetException(ex);
            Dispose();
            return _qpcTcs.Task;
        }
    }

    /// <summary>
    /// Capture thread body: all COM state is created, used, and torn down on this one
    /// thread — MMDevice and AudioClient are not agile and must not be touched elsewhere.
    /// </summary>
    private void CaptureThreadProc()
    {
        var hr = CoInitializeEx(IntPtr.Zero, COINIT_MULTITHREADED);
        if (hr < 0)
        {
            _logger.LogError("[HardwareQpcCapture] Failed to initialize COM: 0x{Hr:X8}", hr);
            _qpcTcs.TrySetException(new COMException("Failed to initialize COM", hr));
            // On this early exit the thread owns the handle, so it disposes it here; the finally
            // block below is never reached.
            _eventHandle?.Dispose();
            _eventHandle = null;
            return;
        }

        // Kept in a local so the finally block disposes this exact handle even if the field is
        // cleared meanwhile.
        var eventHandle = _eventHandle!; // assigned by CaptureFirstPacketQpcAsync, thread-lifetime
        WasapiInterop.QueryPerformanceFrequency(out var qpcFrequency);

        try
        {
            _audioClient = _device.AudioClient;
            var mixFormat = _audioClient.MixFormat;

            var streamFlags = AudioClientStreamFlags.EventCallback;
            // Render endpoints are read through loopback; capture endpoints are read directly.
            if (_device.DataFlow == DataFlow.Render) streamFlags |= AudioClientStreamFlags.Loopback;

            // Zero buffer duration and periodicity leave the choice to the shared-mode engine, in
            // the device's own mix format.
            _audioClient.Initialize(
                AudioClientShareMode.Shared,
                streamFlags,
                0,
                0,
                mixFormat,
                Guid.Empty);

            // Cancellation during setup leaves through the catch, which faults the task; the
            // finally still releases the client.
            if (_stopping) throw new OperationCanceledException("Hardware QPC capture stopped during setup");

            _audioClient.SetEventHandle(eventHandle.SafeWaitHandle.DangerousGetHandle());

            // NAudio does not expose the native capture client; it is read from NAudio's private field.
            var client = _audioClient.AudioCaptureClient
                         ?? throw new InvalidOperationException("AudioClient.AudioCaptureClient returned null");

            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // Tries several private field names in turn, because the field name depends on the
            // NAudio build.
            var field = client.GetType().GetField("audioCaptureClientInterface", flags)
                        ?? client.GetType().GetField("audioCaptureClient", flags)
                        ?? client.GetType().GetField("audioCaptureClientInterfacePtr", flags);

            if (field == null)
                throw new InvalidOperationException("NAudio private field 'audioCaptureClientInterface' not found");

            _captureClient = field.GetValue(client) as WasapiInterop.IAudioCaptureClient;

            if (_captureClient == null)
                throw new InvalidOperationException("Failed to access NAudio IAudioCaptureClient");

            _audioClient.Start();

            while (!_stopping)
            {
                // The 100 ms timeout makes the loop recheck _stopping even if no packet event
                // arrives.
                if (!eventHandle.WaitOne(100)) continue;
                if (_captureClient == null || _stopping) break;

                hr = _captureClient.GetBuffer(
                    out var pData,
                    out var frames,
                    out var flags2,
                    out _,
                    out var devicePosition);

                // Each acquired buffer is released on every path below before the next GetBuffer;
                // WASAPI requires that pairing.
                if (hr == 0 && frames > 0)
                {
                    var silent = (flags2 & AudioClientBufferFlags.Silent) != 0;
                    var tsError = (flags2 & AudioClientBufferFlags.TimestampError) != 0;

                    if (!silent && tsError)
                    {
                        // One run produced a fresh anchor at +21s AFTER a 709ms hands-on
                        // audible burst: the device reported a corrupt QPC on its first
                        // packet, and the whole timeline was anchored there. Breaking
                        // out poisoned the session (~20s lost). Keep watching — the next
                        // clean packet is the real anchor. Silent packets' timestamps are
                        // unreliable per Windows' own docs, so only audible ones decide.
                        _logger.LogWarning(
                            "[HardwareQpcCapture] Audible packet carried TimestampError; waiting for a clean one (frames: {Frames})",
                            frames);
                        _captureClient.ReleaseBuffer(frames);
                        continue;
                    }

                    if (!silent)
                    {
                        // The device position is in 100 ns units and is converted to the QPC
                        // domain so the timeline assembler can use it as an anchor.
                        var qpc = TimeUnits.HnsToQpc(devicePosition, qpcFrequency);
                        _logger.LogInformation(
                            "[HardwareQpcCapture] First packet: position {Hns} hns -> QPC {Qpc} (freq {Freq}), frames: {Frames}",
                            devicePosition, qpc, qpcFrequency, frames);

                        // TrySetResult completes only once; a racing Stop or error cannot
                        // overwrite the result.
                        _qpcTcs.TrySetResult(qpc);
                        _captureClient.ReleaseBuffer(frames);
                        break;
                    }

                    _captureClient.ReleaseBuffer(frames);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HardwareQpcCapture] Capture thread error");
            _qpcTcs.TrySetException(ex);
        }
        finally
        {
            try { _audioClient?.Stop(); } catch { }
            _captureClient = null;
            _audioClient?.Dispose();
            _audioClient = null;
            // CoUninitialize is called on the same thread that called CoInitializeEx, after every
            // COM object has been released.
            CoUninitialize();
            eventHandle.Dispose();
            _eventHandle = null;
            // A stop before any audible packet leaves the task cancelled rather than pending.
            _qpcTcs.TrySetCanceled();
        }
    }

    private void Stop()
    {
        // Idempotent: repeated cancellation and Dispose signal only once.
        if (_stopping) return;
        _stopping = true;
        _eventHandle?.Set();
    }

    public void Dispose()
    {
        Stop();

        // Only the thread may dispose the wait handle it is blocked on — joining here is
        // not a formality: set-then-dispose raced and surfaced as a synchronous throw out
        // of RecordingSession.StartAsync.
        var thread = _captureThread;
        // Joining from the capture thread itself would deadlock, so that case is skipped. The wait
        // is capped at 2 seconds.
        if (thread is not null && !ReferenceEquals(Thread.CurrentThread, thread))
            thread.Join(TimeSpan.FromSeconds(2));
        _captureThread = null;
        // With no thread started, nothing else owns the handle, so it is released here; otherwise
        // the thread's finally disposes it.
        if (thread is null)
        {
            _eventHandle?.Dispose();
            _eventHandle = null;
        }

        // Leaves awaiters with a cancelled task instead of one that never completes.
        if (!_qpcTcs.Task.IsCompleted)
            _qpcTcs.TrySetCanceled();
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ActivateDelegate(IntPtr pThis, ref Guid iid, int dwClsCtx, IntPtr pActivationParams,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppInterface);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetServiceDelegate(IntPtr pThis, ref Guid riid, out IntPtr ppv);

    [ComImport]
    [Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClientNative
    {
        [PreserveSig]
        int Initialize(
            int ShareMode,
            int StreamFlags,
            long hnsBufferDuration,
            long hnsPeriodicity,
            IntPtr format,
            ref Guid AudioSessionGuid);

        [PreserveSig]
        int GetBufferSize(out uint pNumBufferFrames);

        [PreserveSig]
        int GetStreamLatency(out long phnsLatency);

        [PreserveSig]
        int GetCurrentPadding(out uint pNumPaddingFrames);

        [PreserveSig]
        int IsFormatSupported(
            int ShareMode,
            IntPtr format,
            out IntPtr ppClosestMatch);

        [PreserveSig]
        int GetMixFormat(out IntPtr ppDeviceFormat);

        [PreserveSig]
        int GetDevicePeriod(out long phnsDefaultPeriod, out long phnsMinimumPeriod);

        [PreserveSig]
        int Start();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int SetEventHandle(IntPtr eventHandle);

        [PreserveSig]
        int GetService(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }
}
