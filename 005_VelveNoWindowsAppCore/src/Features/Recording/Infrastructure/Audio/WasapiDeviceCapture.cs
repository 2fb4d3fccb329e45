/*
 * Captures one audio endpoint on a dedicated high-priority thread using event-driven shared-mode
 * WASAPI, in loopback for render endpoints and directly for capture endpoints. StartRecording
 * creates the wait event and the thread. The thread initializes the audio client with the endpoint
 * mix format, publishes that format and completes Started. After that, each time the event fires
 * it drains every ready packet and hands it to PacketCaptured with its QPC time and buffer flags.
 * StopRecording sets a flag and signals the event, and the thread's finally block releases the
 * client and the event.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// Event-driven shared-mode WASAPI capture of one endpoint (a render endpoint through loopback, a
/// capture endpoint directly) that stamps every packet with its QPC capture instant.
/// </summary>
internal sealed class WasapiDeviceCapture : ITimedAudioSource
{
    private readonly MMDevice _device;
    private readonly ILogger _logger;
    /// <summary>
    /// Continuations on Started run asynchronously, so awaiting code does not resume on the capture
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Thread? _thread;
    private EventWaitHandle? _event;
    private volatile bool _stopping;
    private bool _disposed;

    public WasapiDeviceCapture(MMDevice device, ILogger logger)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        IsLoopback = device.DataFlow == DataFlow.Render;
        // Overwritten with the endpoint mix format on the capture thread before Started completes,
        // so readers should wait on Started first.
        WaveFormat = new WaveFormat(48_000, 16, 2);
    }

    public event TimedAudioPacketHandler? PacketCaptured;

    public WaveFormat WaveFormat { get; private set; }

    public bool IsLoopback { get; }

    public Task Started => _started.Task;

    public void StartRecording()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The thread field is never cleared, so each instance records only once.
        if (_thread is not null) throw new InvalidOperationException("Already recording");
        _event = new EventWaitHandle(false, EventResetMode.AutoReset);
        _thread = new Thread(CaptureThread)
        {
            Name = "WasapiDeviceCapture",
            IsBackground = true,
            Priority = ThreadPriority.Highest,
        };
        _thread.Start();
    }

    public void StopRecording()
    {
        if (_stopping) return;
        _stopping = true;
        // Signalling the event wakes a waiting capture loop at once, without waiting out its 100
        // ms timeout.
        _event?.Set();
    }

    private void CaptureThread()
    {
        var evt = _event!;
        AudioClient? client = null;
        try
        {
            WasapiInterop.QueryPerformanceFrequency(out var qpcFrequency);
            client = _device.AudioClient;
            var format = client.MixFormat;
            var flags = AudioClientStreamFlags.EventCallback;
            if (IsLoopback) flags |= AudioClientStreamFlags.Loopback;
            client.Initialize(AudioClientShareMode.Shared, flags, 0, 0, format, Guid.Empty);
            client.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle());
            WaveFormat = format;

            var capture = client.AudioCaptureClient
                          ?? throw new InvalidOperationException("AudioClient.AudioCaptureClient returned null");
            // The native IAudioCaptureClient is read from a non-public NAudio field so that
            // GetBuffer can be called with its QPC position output.
            var field = capture.GetType().GetField("audioCaptureClientInterface", BindingFlags.Instance | BindingFlags.NonPublic)
                        ?? throw new InvalidOperationException("NAudio's capture-client field was not found");
            var native = field.GetValue(capture) as WasapiInterop.IAudioCaptureClient
                         ?? throw new InvalidOperationException("Failed to access the native IAudioCaptureClient");

            client.Start();
            _started.TrySetResult();
            _logger.LogInformation("[device-capture] {Name}: {Rate}Hz {Ch}ch {Bits}bit ({Mode})",
                _device.FriendlyName, format.SampleRate, format.Channels, format.BitsPerSample, IsLoopback ? "loopback" : "capture");

            var blockAlign = format.BlockAlign;
            // Holds one second of frames; for a 48 kHz stereo float mix (block align 8) that is
            // 384,000 bytes, and a larger packet replaces the buffer.
            var buffer = new byte[blockAlign * format.SampleRate];
            while (!_stopping)
            {
                // The 100 ms timeout lets the loop recheck the stop flag even when no event
                // arrives.
                if (!evt.WaitOne(100) || _stopping) continue;
                while (!_stopping)
                {
                    // Drains every pending packet on each wake-up, ending when none remain or the
                    // size query returns a failure HRESULT.
                    if (native.GetNextPacketSize(out var next) < 0 || next == 0) break;
                    var hr = native.GetBuffer(out var data, out var frames, out var bufferFlags, out _, out var qpcPosition);
                    if (hr < 0) throw new COMException("GetBuffer failed", hr);
                    var bytes = frames * blockAlign;
                    if (bytes > 0)
                    {
                        if (buffer.Length < bytes) buffer = new byte[bytes];
                        // Silent packets are zeroed rather than copied, because WASAPI uses this
                        // flag to say the buffer contents are to be treated as silence.
                        if ((bufferFlags & AudioClientBufferFlags.Silent) != 0) Array.Clear(buffer, 0, bytes);
                        else Marshal.Copy(data, buffer, 0, bytes);
                    }
                    // The device buffer is released before the handler runs, so handler time does
                    // not hold WASAPI's buffer. The span handed out points into the reused local
                    // buffer and is valid only during the call.
                    native.ReleaseBuffer(frames);
                    if (bytes > 0)
                    {
                        // WASAPI reports the capture position in 100-ns units; it is converted to
                        // counter ticks with the frequency read at thread start.
                        PacketCaptured?.Invoke(buffer.AsSpan(0, bytes),
                            TimeUnits.HnsToQpc(qpcPosition, qpcFrequency), (int)bufferFlags);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[device-capture] Capture of {Name} failed", _device.FriendlyName);
            // A failure during setup faults Started; a failure after start is only logged, since
            // Started has already completed.
            _started.TrySetException(ex);
        }
        finally
        {
            try { client?.Stop(); } catch { /* best-effort */ }
            client?.Dispose();
            evt.Dispose();
            _event = null;
            // Takes effect only if Started was neither completed nor faulted above.
            _started.TrySetCanceled();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopRecording();
        var thread = _thread;
        // Joining is skipped when Dispose runs on the capture thread itself, such as from a
        // PacketCaptured handler, because a thread cannot wait for itself; otherwise it waits up
        // to two seconds.
        if (thread is not null && !ReferenceEquals(Thread.CurrentThread, thread))
            thread.Join(TimeSpan.FromSeconds(2));
        if (thread is null) _event?.Dispose();
    }
}
