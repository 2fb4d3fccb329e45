/*
 * Captures one window through Windows Graphics Capture into Direct3D 11 surfaces and hands each
 * accepted frame to FrameArrived subscribers. A start claims the manager under a lock. It then
 * builds a free-threaded frame pool and session, with retries and a timeout around session
 * creation, and publishes them as shared state. Each arriving frame is checked for size or
 * display-mode changes, gated to the consumers' required rate and then delivered. A one-second
 * timer checks the GPU device and the display's HDR state. Device loss or a failed recovery raises
 * CaptureFailed at most once per start and stops capture, while StopCapture cancels any start or
 * recreation in progress through a shared cancellation source.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;
using VelveNo.WindowsApp.Core.Shared.Diagnostics;
using VelveNo.WindowsApp.Core.Shared.Gpu;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// Windows Graphics Capture manager.
/// Captures a specific window to D3D11 textures.
/// Implements IDisposable for proper resource cleanup.
/// </summary>
public sealed partial class WgcCaptureManager : IWgcCaptureManager, IDisposable
{
    /// <summary>
    /// Conversion factor from QueryPerformanceCounter counts to 100 ns units. With a 10 MHz counter
    /// it is exactly 1.0; with a 3 MHz counter it is about 3.33, so 3,000,000 counts become
    /// 10,000,000 ticks, one second.
    /// </summary>
    private static readonly double QpcTo100ns = 10_000_000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Interface ID handed to CreateForWindow so that the returned pointer is the capture item
    /// interface the WinRT projection wraps.
    /// </summary>
    private static readonly Guid IID_IGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IID_IGraphicsCaptureSession5 = new("67c0ea62-1f85-5061-925a-239be0ac09cb");

    /// <summary>
    /// GetHealth reports Unhealthy once more than this much time has passed since the last
    /// delivered frame, or since the start when no frame has been delivered yet.
    /// </summary>
    internal static readonly TimeSpan StaleFrameAge = TimeSpan.FromSeconds(2);

    private readonly ID3D11DeviceProvider _deviceProvider;
    private readonly ILogger<WgcCaptureManager> _logger;
    /// <summary>
    /// Target window. It is written under the state lock by BeginStart and read with Volatile on
    /// the frame and timer paths.
    /// </summary>
    private nint _hwnd;
    private readonly int _processId;
    private GraphicsCaptureItem? _captureItem;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _captureSession;
    /// <summary>
    /// True only between a successful session start and CleanupCapture; it is set and cleared under
    /// _stateLock.
    /// </summary>
    private bool _isCapturing;
    private bool _disposed;
    private SizeInt32 _currentSize;
    /// <summary>
    /// Incremented on each recreation and reported in the recreation log lines.
    /// </summary>
    private int _framePoolGeneration;
    /// <summary>
    /// Completed with true by the first delivered frame and with false by CleanupCapture. It is
    /// null when no first frame is awaited, which WaitForFirstFrameAsync treats as already
    /// satisfied.
    /// </summary>
    private TaskCompletionSource<bool>? _firstFrameTcs;
    /// <summary>
    /// Whether the current pool uses the FP16 format; CheckDisplayMode compares it against the
    /// display's current state.
    /// </summary>
    private volatile bool _isHdrCapture;
    /// <summary>
    /// Used as an atomic flag, where 1 means the display's HDR state no longer matches the pool.
    /// CheckDisplayMode sets it, and a start or a recreation that takes the new format clears it.
    /// </summary>
    private int _displayModeChanged;
    private long _totalFramesCaptured;
    private long _droppedFrames;
    private long _frameProcessingErrors;
    private long _sizeChanges;
    private DateTimeOffset _captureStartTime;
    /// <summary>
    /// QPC of the last delivered frame. A value of 0 means none yet, which LastFrameQpc reports as
    /// null.
    /// </summary>
    private long _lastFrameQpc;
    /// <summary>
    /// UTC ticks of the last delivered frame, with 0 meaning none; GetHealth turns it into a
    /// timestamp and a staleness age.
    /// </summary>
    private long _lastFrameUtcTicks;
    /// <summary>
    /// Fires CheckDeviceHealth every DeviceWatchInterval while capturing. A successful start
    /// creates it and CleanupCapture disposes it.
    /// </summary>
    private Timer? _deviceWatch;
    /// <summary>
    /// One-shot flag, reset by each BeginStart, so that CaptureFailed fires at most once per start.
    /// </summary>
    private int _failureRaised;
    /// <summary>
    /// Cancelled by StopCapture so that a start or pool recreation in progress gives up; its token
    /// also identifies which start owns _starting.
    /// </summary>
    private CancellationTokenSource? _captureCts;
    /// <summary>
    /// True from BeginStart until the start succeeds, fails or is stopped; together with
    /// _isCapturing it rejects overlapping starts.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// While set, arriving frames are discarded and further RecreateFramePool calls return at once,
    /// so only one recreation runs at a time.
    /// </summary>
    private volatile bool _recreating;

    /// <summary>
    /// When false, TryCapUpdateRate clears WGC's interval to zero and only ShouldDeliver limits the
    /// delivered rate.
    /// </summary>
    internal bool UseWgcUpdateInterval { get; set; } = true;
    /// <summary>
    /// Histogram of arrival spacing, fed by every frame that passes the size check and reset at
    /// each start with the display refresh rate.
    /// </summary>
    private readonly ArrivalGapHistogram _arrivalGaps = new();
    /// <summary>
    /// Refresh-rate source passed to the histogram reset at each start; it can be replaced.
    /// </summary>
    internal Func<int?> DisplayRefreshHz { get; set; } = MachineFacts.PrimaryDisplayRefreshHz;

    internal static readonly TimeSpan DeviceWatchInterval = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Activates the WinRT class factory by its class name through combase directly.
    /// </summary>
    internal static class WinRtActivation
    {
        [DllImport("combase.dll", EntryPoint = "WindowsCreateString", ExactSpelling = true)]
        private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string source, int length, out nint hstring);

        [DllImport("combase.dll", EntryPoint = "WindowsDeleteString", ExactSpelling = true)]
        private static extern int WindowsDeleteString(nint hstring);

        [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory", ExactSpelling = true)]
        private static extern int RoGetActivationFactory(nint hstring, ref Guid iid, out nint factory);

        /// <summary>
        /// Activates the WinRT GraphicsCaptureItem activation factory and queries its
        /// <see cref="IGraphicsCaptureItemInterop"/> face.
        /// </summary>
        /// <remarks>
        /// The projection does not expose the interop interface, so the factory is activated directly
        /// through <c>RoGetActivationFactory</c>.
        /// </remarks>
        public static IGraphicsCaptureItemInterop GetGraphicsCaptureItemFactory()
        {
            // Both handles start at zero so that the finally block frees only what was actually
            // obtained.
            var hstring = nint.Zero;
            var factoryPtr = nint.Zero;
            try
            {
                var hr = WindowsCreateString("Windows.Graphics.Capture.GraphicsCaptureItem", "Windows.Graphics.Capture.GraphicsCaptureItem".Length, out hstring);
                // A negative HRESULT marks failure and is thrown as the matching .NET exception.
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);

                var iid = typeof(IGraphicsCaptureItemInterop).GUID;
                hr = RoGetActivationFactory(hstring, ref iid, out factoryPtr);
                if (hr < 0 || factoryPtr == nint.Zero) Marshal.ThrowExceptionForHR(hr);

                // The runtime callable wrapper takes its own reference, so the raw factory pointer
                // is released in finally without invalidating the returned object.
                return (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factoryPtr);
            }
            finally
            {
                if (factoryPtr != nint.Zero) Marshal.Release(factoryPtr);
                // The HSTRING is only needed for the activation call and is deleted on every path.
                if (hstring != nint.Zero) WindowsDeleteString(hstring);
            }
        }
    }

    /// <summary>
    /// Development-only fault injection. None leaves frames alone, Recover freezes delivery until a
    /// later start clears it, and Persist keeps delivery frozen across later starts.
    /// </summary>
    internal enum StallSimulation { None, Recover, Persist }

    /// <summary>
    /// Interop interface of the GraphicsCaptureItem activation factory, creating capture items from
    /// window or monitor handles.
    /// </summary>
    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphicsCaptureItemInterop
    {
        /// <summary>
        /// PreserveSig hands back the HRESULT instead of throwing, so the caller can check both the
        /// code and the out pointer.
        /// </summary>
        [PreserveSig]
        int CreateForWindow(nint hwnd, [In] in Guid iid, out nint item);

        [PreserveSig]
        int CreateForMonitor(nint hmon, [In] in Guid iid, out nint item);
    }
    /// <summary>
    /// Floor for every required rate, and also the initial required rate.
    /// </summary>
    internal const int IdleFramesPerSecond = 10;

    private const int PutMinUpdateIntervalSlot = 7;

    /// <summary>True while the display mode is known to differ from the pool format.</summary>
    internal bool DisplayModeChangePending => Volatile.Read(ref _displayModeChanged) != 0;

    private readonly object _stateLock = new();

    /// <summary>
    /// Pixel format of the current pool: FP16 on HDR displays, BGRA8 otherwise. Each start and each
    /// recreation replaces it.
    /// </summary>
    private DirectXPixelFormat _poolFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;

    /// <summary>
    /// Queries the color state of the display showing a window; settable so it can be replaced.
    /// </summary>
    internal Func<nint, HdrDisplayInfo.DisplayColorState> DisplayQuery { get; set; } = a => HdrDisplayInfo.QueryForWindow(a, null);
    /// <summary>
    /// Restarted at capture start and reset at cleanup; GetHealth divides delivered frames by its
    /// elapsed time.
    /// </summary>
    private readonly Stopwatch _fpsTimer = new();

    /// <summary>
    /// Read once per instance from environment variables; it is None outside the Development
    /// environment.
    /// </summary>
    internal StallSimulation SimulatedStall { get; set; } = ReadStallSimulation();
    /// <summary>
    /// Delay from the first capture start to the moment the simulated stall begins.
    /// </summary>
    internal TimeSpan SimulatedStallAfter { get; set; } = TimeSpan.FromSeconds(15);

    // CreateCaptureSession can hang inside WGC. It runs on a pool thread and is abandoned after this
    // timeout, so the start attempt can be retried instead of blocking forever.
    internal TimeSpan CreateSessionTimeout { get; set; } = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Replaceable session-creation call; CreateCaptureSessionWithTimeout runs whatever is set here
    /// on a pool thread.
    /// </summary>
    internal Func<Direct3D11CaptureFramePool, GraphicsCaptureItem, GraphicsCaptureSession> CreateSessionCall { get; set; } =
        (pool, item) => pool.CreateCaptureSession(item);
    /// <summary>
    /// Replaceable in-place pool recreation; it asks for two buffers, like the initial pool.
    /// </summary>
    internal Action<Direct3D11CaptureFramePool, IDirect3DDevice, DirectXPixelFormat, SizeInt32> RecreatePoolCall { get; set; } =
        (pool, device, format, size) => pool.Recreate(device, format, 2, size);

    /// <summary>
    /// Frame rate the consumers need, never below IdleFramesPerSecond. It drives both the interval
    /// requested from WGC and the software gate in ShouldDeliver.
    /// </summary>
    private int _requiredFramesPerSecond = IdleFramesPerSecond;
    /// <summary>
    /// One-shot flags, so that these informational messages are logged once per instance.
    /// </summary>
    private int _updateRateUnavailableLogged;
    private int _defaultIntervalLogged;
    /// <summary>
    /// SystemRelativeTime of the most recently delivered frame, in 100 ns ticks; 0 before the first delivery.
    /// </summary>
    private long _lastDeliveredTime100ns;
    /// <summary>
    /// Count of arrivals refused by the rate gate, exposed through FramesSkippedForRate and
    /// SnapshotCounters.
    /// </summary>
    private long _framesSkippedForRate;
    /// <summary>
    /// Incremented by each successful start and reported in SnapshotCounters.
    /// </summary>
    private int _captureStarts;

    /// <summary>
    /// A null provider or logger factory throws ArgumentNullException. The handle given here is
    /// stored, but StartCapture overwrites it with the one it receives.
    /// </summary>
    public WgcCaptureManager(ID3D11DeviceProvider deviceProvider, ILoggerFactory loggerFactory, nint hwnd, int processId)
    {
        _deviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
        _logger = loggerFactory?.CreateLogger<WgcCaptureManager>() ?? throw new ArgumentNullException(nameof(loggerFactory));
        _hwnd = hwnd;
        _processId = processId;

        _logger.LogDebug(
            "WgcCaptureManager created with device provider instance: {DeviceProviderId}, Device valid: {IsValid}, Device: {DeviceId}",
            deviceProvider.GetHashCode(), deviceProvider.IsValid, ((object?)deviceProvider.D3D11Device)?.GetHashCode());

        // The subscription lasts until Dispose; OnDeviceLost ignores events while not capturing or
        // after disposal.
        _deviceProvider.DeviceLost += OnDeviceLost;
    }

    public bool IsCapturing => _isCapturing;

    public int Width => _currentSize.Width;

    public int Height => _currentSize.Height;

    /// <summary>
    /// Null whenever no capture is running, so callers never see a previous capture's start time.
    /// </summary>
    public DateTimeOffset? CaptureStartTimeUtc => _isCapturing ? _captureStartTime : null;

    public long? CaptureStartQpc => _isCapturing ? _captureStartQpc : null;

    public nint TargetHwnd => Volatile.Read(ref _hwnd);

    public long? LastFrameQpc
    {
        get
        {
            // The Interlocked read keeps the 64-bit value whole against writes from the frame
            // thread.
            var qpc = Interlocked.Read(ref _lastFrameQpc);
            if (!_isCapturing || qpc == 0)
                return null;
            return qpc;
        }
    }

    /// <summary>
    /// Raised on the frame pool's callback thread with the surface and its SystemRelativeTime in
    /// 100 ns ticks.
    /// </summary>
    public event Action<IDirect3DSurface, long>? FrameArrived;
    public event Action<CaptureFailure>? CaptureFailed;

    public void StartCapture(nint hwnd)
    {
        if (hwnd == nint.Zero)
            throw new ArgumentException("Invalid window handle", nameof(hwnd));

        _logger.LogDebug("[WGC] Pre-flight: Checking if GraphicsCaptureSession is supported...");
        // The support check runs before BeginStart, so an unsupported system throws without
        // claiming the manager.
        var isSupported = GraphicsCaptureSession.IsSupported();
        _logger.LogInformation("[WGC] Pre-flight: GraphicsCaptureSession.IsSupported() = {IsSupported}", isSupported);

        try
        {
            // This check only logs a warning when a process of this name is running; any failure
            // to enumerate processes is ignored.
            if (Process.GetProcessesByName("vgc").Length != 0)
            {
                _logger.LogWarning(
                    "[WGC] Pre-flight: Valorant Vanguard anti-cheat detected running - this may interfere with WGC capture");
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[WGC] Pre-flight: Could not check for Vanguard process");
        }

        if (!isSupported)
        {
            _logger.LogError("[WGC] GraphicsCaptureSession is NOT supported on this system - WGC capture cannot proceed");
            _logger.LogError(
                "[WGC] This may be due to: (1) Windows version too old, (2) Anti-cheat blocking (Vanguard), (3) Graphics driver issues, (4) System policy restrictions");
            throw new NotSupportedException(
                "Windows Graphics Capture is not supported on this system. This may be blocked by anti-cheat software, system policies, or insufficient Windows version.");
        }

        // BeginStart claims the manager before any WGC object exists. If item creation fails,
        // EndStart releases the claim before the exception propagates; otherwise
        // StartCaptureInternal's finally block releases it.
        var token = BeginStart(hwnd);
        GraphicsCaptureItem item;
        try
        {
            item = CreateCaptureItemFromHwnd(hwnd);
        }
        catch
        {
            EndStart(token);
            throw;
        }

        StartCaptureInternal(item, token);
    }

    /// <summary>
    /// Starts synchronously, then gives the first frame five seconds. Cancelling ct also ends the
    /// wait as false and takes the same path. On failure the capture is stopped before
    /// CaptureFailed is raised, so subscribers see a stopped manager, and the caller gets
    /// InvalidOperationException.
    /// </summary>
    public async Task StartAsync(nint hwnd, CancellationToken ct = default)
    {
        StartCapture(hwnd);

        if (!await WaitForFirstFrameAsync(TimeSpan.FromSeconds(5), ct))
        {
            var failure = new CaptureFailure(
                "Failed to receive first frame within timeout",
                CaptureFailureCause.FirstFrameTimeout,
                null,
                null,
                null,
                _processId,
                null,
                DateTimeOffset.UtcNow);

            StopCapture();
            RaiseCaptureFailed(failure);
            throw new InvalidOperationException(failure.Message);
        }
    }

    /// <summary>
    /// Runs under _stateLock, so the checks for disposal, an active capture and a start in progress
    /// are atomic with claiming the manager. The new cancellation source gives this start its own
    /// token, and the failure flag is re-armed.
    /// </summary>
    private CancellationToken BeginStart(nint hwnd)
    {
        lock (_stateLock)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(WgcCaptureManager));
            if (_isCapturing || _starting)
                throw new InvalidOperationException("Capture already started");

            Volatile.Write(ref _hwnd, hwnd);
            _starting = true;
            _captureCts = new CancellationTokenSource();
            Interlocked.Exchange(ref _failureRaised, 0);
            return _captureCts.Token;
        }
    }

    /// <summary>
    /// Clears _starting only if the token still belongs to the current cancellation source, so a
    /// stale start that finishes late cannot clear the flag of a newer start.
    /// </summary>
    private void EndStart(CancellationToken token)
    {
        lock (_stateLock)
        {
            if (_captureCts is { } cts && cts.Token == token)
                _starting = false;
        }
    }

    /// <summary>
    /// Makes up to three attempts, and only session-creation timeouts are retried, after a forced
    /// collection and a one-second wait. Any other exception raises StartFailed and rethrows at
    /// once. Cancellation rethrows without raising anything.
    /// </summary>
    private void StartCaptureInternal(GraphicsCaptureItem item, CancellationToken token)
    {
        const int maxRetries = 3;
        const int retryDelayMs = 1000;

        Exception? lastException = null;
        try
        {
            for (var attempt = 1; attempt <= maxRetries; attempt++)
            {
                if (attempt > 1)
                {
                    _logger.LogInformation("[WGC] Retry attempt {Attempt}/{MaxRetries} after {Delay}ms delay",
                        attempt, maxRetries, retryDelayMs);
                    // The wait returns early when StopCapture cancels, and the check that follows
                    // then throws.
                    token.WaitHandle.WaitOne(retryDelayMs);
                }

                token.ThrowIfCancellationRequested();

                Direct3D11CaptureFramePool? framePool = null;
                GraphicsCaptureSession? session = null;
                // While CreateCaptureSession may still be running on its abandoned task, the pool stays in use.
                var sessionCreationPending = false;
                try
                {
                    var hwnd = Volatile.Read(ref _hwnd);
                    // The pool size comes from the item passed in, while the session is created
                    // for a freshly made item.
                    var size = item.Size;
                    var display = HdrDisplayInfo.QueryForWindow(hwnd, _logger);
                    var isHdr = display.IsHdr;
                    // HDR displays get an FP16 pool; all other displays get an 8-bit BGRA pool.
                    var format = isHdr ? DirectXPixelFormat.R16G16B16A16Float : DirectXPixelFormat.B8G8R8A8UIntNormalized;

                    _logger.LogInformation("Capture display: {Display}{Action}",
                        display, isHdr ? " - capturing FP16 scRGB, tone-mapped to SDR by the frame ring" : string.Empty);
                    _logger.LogInformation(
                        "Starting WGC capture for window 0x{Hwnd:X} (PID: {ProcessId}, Size: {Width}x{Height}, Format: {Format}) - Attempt {Attempt}/{MaxRetries}",
                        hwnd.ToInt64(), _processId, size.Width, size.Height, isHdr ? "FP16 scRGB (HDR)" : "BGRA8", attempt, maxRetries);

                    _logger.LogDebug("[WGC] Step 1: Creating frame pool...");
                    // Free-threaded pool with two buffers, so FrameArrived is raised on a worker
                    // thread rather than on one that needs a dispatcher.
                    framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_deviceProvider.WinRTDevice, format, 2, size);
                    _logger.LogDebug("[WGC] Step 1: Frame pool created successfully");

                    _logger.LogDebug("[WGC] Step 2: Recreating capture item to ensure freshness...");
                    var freshItem = CreateCaptureItemFromHwnd(hwnd);
                    _logger.LogDebug("[WGC] Step 2: Fresh capture item created - Size: {Width}x{Height}, DisplayName: {DisplayName}",
                        freshItem.Size.Width, freshItem.Size.Height, freshItem.DisplayName ?? "null");

                    _logger.LogDebug("[WGC] Step 3: Creating capture session with {Timeout:F0}s timeout...",
                        CreateSessionTimeout.TotalSeconds);
                    // Set before creation and cleared only after it returns, so the catch blocks
                    // know whether the abandoned call may still be using the pool.
                    sessionCreationPending = true;
                    try
                    {
                        session = CreateCaptureSessionWithTimeout(framePool, freshItem, token);
                    }
                    catch (TimeoutException)
                    {
                        _logger.LogWarning(
                            "[WGC] CreateCaptureSession timed out after {Timeout:F0} seconds (attempt {Attempt}/{MaxRetries}) - known WGC API deadlock",
                            CreateSessionTimeout.TotalSeconds, attempt, maxRetries);
                        throw;
                    }
                    sessionCreationPending = false;
                    _logger.LogDebug("[WGC] Step 3: Capture session created successfully");

                    try
                    {
                        // Hiding the cursor is best-effort; if it fails, the session is still
                        // used.
                        session.IsCursorCaptureEnabled = false;
                        _logger.LogDebug("[WGC] Step 4: Successfully disabled cursor capture");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "[WGC] Step 4: Failed to disable cursor capture (may not be supported)");
                    }

                    TryDisableCaptureBorder(session, "session start");
                    TryCapUpdateRate(session, "session start");
                    var refreshHz = DisplayRefreshHz();

                    // Cancellation is checked under the same lock that StopCapture takes. A stop
                    // before this point abandons the start and disposes the local objects; a stop
                    // after it finds _isCapturing set and tears everything down.
                    lock (_stateLock)
                    {
                        token.ThrowIfCancellationRequested();

                        // Counters are reset so that the health and snapshot figures describe this
                        // capture only.
                        _totalFramesCaptured = 0;
                        _droppedFrames = 0;
                        _frameProcessingErrors = 0;
                        _sizeChanges = 0;
                        _arrivalGaps.Reset(refreshHz);
                        _captureStarts++;
                        Interlocked.Exchange(ref _lastFrameQpc, 0);
                        Interlocked.Exchange(ref _lastFrameUtcTicks, 0);
                        _captureStartTime = DateTimeOffset.UtcNow;
                        WasapiInterop.QueryPerformanceCounter(out _captureStartQpc);
                        _fpsTimer.Restart();

                        _captureItem = freshItem;
                        _currentSize = size;
                        _isHdrCapture = isHdr;
                        _poolFormat = format;
                        Interlocked.Exchange(ref _displayModeChanged, 0);
                        _firstFrameTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                        // Ownership moves to the fields; nulling the locals keeps the catch blocks
                        // from disposing objects the manager now holds.
                        _framePool = framePool;
                        _captureSession = session;
                        framePool = null;
                        session = null;

                        try
                        {
                            // If either step throws, CleanupCapture removes the subscription and
                            // disposes the objects already published to the fields.
                            _framePool.FrameArrived += OnFrameArrivedInternal;
                            _captureSession.StartCapture();
                        }
                        catch
                        {
                            CleanupCapture();
                            throw;
                        }

                        // Both flags change together under the lock, so a concurrent BeginStart or
                        // StopCapture sees either a start in progress or a running capture.
                        _isCapturing = true;
                        _starting = false;
                        // Arming happens after _captureStartQpc is set, because that value is the
                        // base of the stall deadline.
                        ArmSimulatedStall();

                        _deviceWatch?.Dispose();
                        // Any earlier timer is disposed first. The static callback receives the
                        // manager as its state.
                        _deviceWatch = new Timer(static state => ((WgcCaptureManager)state!).CheckDeviceHealth(),
                            this, DeviceWatchInterval, DeviceWatchInterval);
                    }

                    _logger.LogInformation(
                        "WGC capture started successfully for window 0x{Hwnd:X} (PID={ProcessId}) on attempt {Attempt}/{MaxRetries}",
                        hwnd.ToInt64(), _processId, attempt, maxRetries);
                    return;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // While session creation may still be running, the pool and session are left
                    // alone rather than disposed.
                    if (!sessionCreationPending)
                        DisposeQuietly(session, framePool);

                    _logger.LogInformation("[WGC] Start abandoned on attempt {Attempt}/{MaxRetries}: capture was stopped",
                        attempt, maxRetries);
                    throw;
                }
                catch (TimeoutException ex)
                {
                    lastException = ex;
                    _logger.LogWarning("[WGC] Attempt {Attempt}/{MaxRetries} failed due to timeout", attempt, maxRetries);

                    // The hung creation may still hold the pool; leave both to the collector.
                    framePool = null;
                    session = null;

                    if (attempt >= maxRetries)
                    {
                        _logger.LogError("[WGC] All {MaxRetries} attempts failed - giving up", maxRetries);
                        throw;
                    }

                    _logger.LogDebug("[WGC] Forcing garbage collection to release COM objects...");
                    // Full blocking collections with finalizers in between, so that wrappers from
                    // the abandoned attempt release their COM references before the retry.
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
                    _logger.LogDebug("[WGC] Garbage collection complete");

                    _logger.LogInformation("[WGC] Will retry after delay (attempt {NextAttempt}/{MaxRetries})",
                        attempt + 1, maxRetries);
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    _logger.LogError(ex, "[WGC] Attempt {Attempt}/{MaxRetries} failed - HResult: {HResult}, Message: {Message}",
                        attempt, maxRetries, ex.HResult, ex.Message);

                    // The locals still own whatever they hold; once ownership has moved to the
                    // fields they are null and this call does nothing.
                    DisposeQuietly(session, framePool);

                    var failure = new CaptureFailure(
                        ex.Message,
                        CaptureFailureCause.StartFailed,
                        ex.HResult,
                        ex,
                        null,
                        _processId,
                        (item.Size.Width, item.Size.Height),
                        DateTimeOffset.UtcNow);

                    _logger.LogError(ex, "Failed to start WGC capture");
                    RaiseCaptureFailed(failure);
                    throw;
                }
            }

            _logger.LogError("[WGC] Unexpected: Exited retry loop without success or exception");
            throw lastException ?? new InvalidOperationException("WGC capture failed after all retry attempts");
        }
        finally
        {
            // Clears _starting on every exit path; after a success it is already false.
            EndStart(token);
        }
    }

    /// <summary>
    /// The session is disposed before its pool, and errors are only logged.
    /// </summary>
    private void DisposeQuietly(GraphicsCaptureSession? session, Direct3D11CaptureFramePool? pool)
    {
        try
        {
            session?.Dispose();
            pool?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[WGC] Disposing an unused session or pool failed");
        }
    }

    /// <summary>
    /// Cancelling first makes an in-flight start or recreation give up at its next check.
    /// Everything runs under _stateLock, so a stop is ordered against the start's publish step.
    /// With nothing capturing, the method returns after clearing the start state.
    /// </summary>
    public void StopCapture()
    {
        lock (_stateLock)
        {
            _captureCts?.Cancel();

            if (_starting)
            {
                _starting = false;
                _logger.LogInformation("Stopping a WGC capture start in progress");
            }

            if (!_isCapturing)
                return;

            _logger.LogInformation("Stopping WGC capture (Total frames: {TotalFrames}, Dropped: {DroppedFrames})",
                Interlocked.Read(ref _totalFramesCaptured), Interlocked.Read(ref _droppedFrames));

            CleanupCapture();
        }
    }

    /// <summary>
    /// Every caller holds _stateLock. The handler is unsubscribed before the pool is disposed.
    /// Completing the first-frame source with false wakes any WaitForFirstFrameAsync caller with a
    /// failure result.
    /// </summary>
    private void CleanupCapture()
    {
        _isCapturing = false;

        _deviceWatch?.Dispose();
        _deviceWatch = null;

        if (_framePool is not null)
            _framePool.FrameArrived -= OnFrameArrivedInternal;

        _captureSession?.Dispose();
        _captureSession = null;

        _framePool?.Dispose();
        _framePool = null;

        _captureItem = null;

        _firstFrameTcs?.TrySetResult(false);
        _firstFrameTcs = null;

        _fpsTimer.Reset();
    }

    /// <summary>
    /// Runs on the free-threaded pool's worker thread. Its order is: take the frame, check for a
    /// stall or recreation, check size and display mode, record the gap, apply the rate gate,
    /// update counters and deliver. Exceptions are logged and followed by a device check.
    /// </summary>
    private void OnFrameArrivedInternal(Direct3D11CaptureFramePool sender, object args)
    {
        try
        {
            using var frame = sender.TryGetNextFrame();
            // A notification with no frame available counts as dropped.
            if (frame is null)
            {
                Interlocked.Increment(ref _droppedFrames);
                return;
            }

            // While the simulated stall is active, frames are taken but neither counted nor
            // delivered.
            if (SimulatedStall != StallSimulation.None && SimulatedStallActive())
                return;

            // During a recreation, frames are discarded without being counted.
            if (_recreating)
                return;

            var contentSize = frame.ContentSize;
            // Compared against _currentSize, which RecreateFramePool updates at once, so a resize
            // triggers one recreation rather than one per frame at the new size.
            var sizeChanged = contentSize.Width != _currentSize.Width || contentSize.Height != _currentSize.Height;
            if (sizeChanged || Volatile.Read(ref _displayModeChanged) != 0)
            {
                // The frame is given back before the pool is rebuilt; the using declaration
                // disposes it again at scope exit.
                frame.Dispose();
                RecreateFramePool(contentSize, sizeChanged);
                return;
            }

            var frameTime100ns = frame.SystemRelativeTime.Ticks;
            // Recorded before the rate gate, so the histogram sees arrivals whether or not they
            // are delivered.
            _arrivalGaps.Record(frameTime100ns);

            // Example: at 60 frames/s the interval is 83,333 ticks, so a frame only 70,000 ticks
            // after the last delivery is skipped.
            if (!ShouldDeliver(frameTime100ns, ref _lastDeliveredTime100ns, MinUpdateIntervalFor(RequiredFramesPerSecond)))
            {
                Interlocked.Increment(ref _framesSkippedForRate);
                return;
            }

            Interlocked.Increment(ref _totalFramesCaptured);
            WasapiInterop.QueryPerformanceCounter(out var nowQpc);
            Interlocked.Exchange(ref _lastFrameQpc, nowQpc);
            Interlocked.Exchange(ref _lastFrameUtcTicks, DateTime.UtcNow.Ticks);

            // Only the first delivered frame completes the waiter; after that the field is null.
            _firstFrameTcs?.TrySetResult(true);
            _firstFrameTcs = null;

            try
            {
                // Handlers run synchronously while the frame is still held, and the using
                // declaration disposes it after they return. A throwing handler counts as a
                // processing error and does not stop capture.
                FrameArrived?.Invoke(frame.Surface, frameTime100ns);
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _frameProcessingErrors);
                _logger.LogWarning(ex, "Error in FrameArrived event handler");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing WGC frame");
            // An exception outside the handler triggers an immediate device check instead of
            // waiting for the next timer tick.
            CheckDeviceHealth();
        }
    }

    /// <summary>
    /// Frames that arrived but were not delivered because they came sooner than the required rate allows.
    /// </summary>
    internal long FramesSkippedForRate => Interlocked.Read(ref _framesSkippedForRate);

    /// <summary>
    /// Minimum spacing asked of WGC for a given required rate: half that rate's frame interval, with the
    /// rate floored at <see cref="IdleFramesPerSecond"/>.
    /// </summary>
    internal static TimeSpan MinUpdateIntervalFor(int framesPerSecond) => TimeSpan.FromTicks(
        TimeSpan.TicksPerSecond / (2L * Math.Max(framesPerSecond, IdleFramesPerSecond)));

    /// <summary>
    /// Each counter is read with Interlocked, and the gap buckets come from one histogram snapshot.
    /// The interval field is the spacing currently requested from WGC, in milliseconds.
    /// </summary>
    public CaptureCounters SnapshotCounters()
    {
        var (gap1, gap2, gap3, gap4Plus) = _arrivalGaps.Snapshot();

        return new CaptureCounters(
            Interlocked.Read(ref _totalFramesCaptured),
            Interlocked.Read(ref _framesSkippedForRate),
            Interlocked.Read(ref _droppedFrames),
            0,
            0,
            MinUpdateIntervalFor(RequiredFramesPerSecond).TotalMilliseconds,
            _arrivalGaps.PeriodHz,
            gap1,
            gap2,
            gap3,
            gap4Plus,
            Volatile.Read(ref _captureStarts));
    }

    /// <summary>
    /// True when this arrival is worth delivering at <paramref name="interval"/>: always the first one,
    /// and otherwise any arrival spaced at least 90% of the interval after the last delivery - which
    /// keeps the full rate against WGC's approximately one interval between arrivals, while still
    /// refusing duplicates (identical frame times) and well-early arrivals.
    /// </summary>
    internal static bool ShouldDeliver(long frameTime100ns, ref long lastDelivered100ns, TimeSpan interval)
    {
        var last = lastDelivered100ns;
        // With an interval of 83,333 ticks the threshold is 74,999 ticks. If the last delivery was
        // at 1,000,000, a frame at 1,070,000 is skipped and one at 1,080,000 is delivered. A last
        // value of 0, or a time earlier than the last, always delivers.
        if (last != 0 && frameTime100ns >= last && frameTime100ns - last < interval.Ticks * 9 / 10)
            return false;

        // Only a delivered frame moves the baseline, so skipped frames do not push later frames
        // further out.
        lastDelivered100ns = frameTime100ns;
        return true;
    }

    /// <summary>The frame rate currently required by the consumers.</summary>
    public int RequiredFramesPerSecond => Volatile.Read(ref _requiredFramesPerSecond);

    /// <summary>
    /// Values below the idle floor are raised to it, and setting the same value again does nothing.
    /// A change while capturing reapplies the cap to the live session under the lock.
    /// </summary>
    public void SetRequiredFramesPerSecond(int framesPerSecond)
    {
        framesPerSecond = Math.Max(framesPerSecond, IdleFramesPerSecond);
        lock (_stateLock)
        {
            if (Interlocked.Exchange(ref _requiredFramesPerSecond, framesPerSecond) == framesPerSecond)
                return;

            if (_captureSession is { } session && _isCapturing)
                TryCapUpdateRate(session, "consumers changed");
        }
    }

    private void TryCapUpdateRate(GraphicsCaptureSession session, string context)
    {
        try
        {
            var framesPerSecond = RequiredFramesPerSecond;
            // Example: 60 frames/s gives 10,000,000 / 120 = 83,333 ticks, about 8.3 ms; 5 frames/s
            // is floored to 10 and gives 500,000 ticks, 50 ms.
            var interval = MinUpdateIntervalFor(framesPerSecond);

            if (Interlocked.Exchange(ref _defaultIntervalLogged, 1) == 0 &&
                TryGetMinUpdateInterval(session) is { } wgcDefault)
            {
                _logger.LogInformation(
                    "WGC's own minimum frame interval on this Windows build: {DefaultMs:F1} ms",
                    wgcDefault.TotalMilliseconds);
            }

            if (!UseWgcUpdateInterval)
            {
                // The WGC-side cap is removed; ShouldDeliver still filters frames.
                TrySetMinUpdateInterval(session, TimeSpan.Zero);
                return;
            }

            // A false result means this Windows build lacks the setting, and that is logged once
            // per instance.
            if (TrySetMinUpdateInterval(session, interval))
            {
                _logger.LogInformation(
                    "WGC delivers at least {Fps} frames/s: frames at least {IntervalMs:F1} ms apart ({Context})",
                    framesPerSecond, interval.TotalMilliseconds, context);
            }
            else if (Interlocked.Exchange(ref _updateRateUnavailableLogged, 1) == 0)
            {
                _logger.LogInformation(
                    "WGC update-rate cap unavailable on this Windows build; capture follows the game's frame rate");
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to cap the WGC update rate ({Context})", context);
        }
    }

    /// <summary>
    /// WGC's minimum update interval for the current session. Null while there is no session.
    /// </summary>
    internal TimeSpan? CurrentMinUpdateInterval => _captureSession is { } session
        ? TryGetMinUpdateInterval(session)
        : null;

    /// <summary>
    /// Waits until the capture has delivered its first frame, or until the timeout elapses.
    /// Returns true if a frame arrived or no first frame is awaited, false on timeout or when the
    /// capture stops first.
    /// </summary>
    public async Task<bool> WaitForFirstFrameAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // Takes a snapshot of the field, because the frame thread can null it; the local copy is
        // the one awaited.
        var tcs = _firstFrameTcs;
        if (tcs is null)
            return true; // No capture running — consider it satisfied

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout and the caller's cancellation share one source; either one cancels the
        // completion source and turns the result into false.
        cts.CancelAfter(timeout);

        using var _ = cts.Token.Register(() => tcs.TrySetCanceled());
        try
        {
            return await tcs.Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public CaptureHealthMetrics GetHealth()
    {
        var now = DateTimeOffset.UtcNow;
        var timeSinceStart = _isCapturing ? now - _captureStartTime : TimeSpan.Zero;

        // Read every counter once: the frame callback thread can update them mid-calculation,
        // which could yield a self-inconsistent snapshot (e.g. ErrorRate > 1).
        long framesCaptured = Interlocked.Read(ref _totalFramesCaptured);
        long framesDropped = Interlocked.Read(ref _droppedFrames);
        long errors = Interlocked.Read(ref _frameProcessingErrors);
        long sizeChanges = Interlocked.Read(ref _sizeChanges);

        // Frames delivered through the FrameArrived event since the capture began.
        double currentFps = 0.0;
        double averageFps = 0.0;
        if (_isCapturing && _fpsTimer.IsRunning)
        {
            double elapsedSeconds = _fpsTimer.Elapsed.TotalSeconds;
            if (elapsedSeconds > 0 && framesCaptured > 0)
            {
                // Example: 600 frames over 10 s gives 60 frames/s.
                averageFps = framesCaptured / elapsedSeconds;
                currentFps = averageFps; // Frames since the capture began, not a smoothed window
            }
        }

        // Drop rate: share of frames lost before delivery; the denominator is floored at 1.
        long totalAttempts = Math.Max(1, framesCaptured + framesDropped);
        // Errors are handler failures per delivered frame. For example, 60 errors over 1,000
        // frames gives 0.06, which makes the status Unhealthy.
        double errorRate = framesCaptured > 0 ? (double)errors / framesCaptured : 0.0;
        // Example: 950 delivered and 50 dropped gives 50 / 1,000 = 0.05, which is not above the
        // 0.05 threshold for Degraded.
        double dropRate = (double)framesDropped / totalAttempts;

        long lastFrameTicks = Interlocked.Read(ref _lastFrameUtcTicks);
        var lastFrameTime = lastFrameTicks > 0
            ? new DateTimeOffset(lastFrameTicks, TimeSpan.Zero)
            : DateTimeOffset.MinValue;

        var status = CaptureHealthStatus.Inactive;
        if (_isCapturing)
        {
            // With no frame yet, staleness is measured from the start, so a capture that stays
            // silent for over two seconds counts as Unhealthy.
            var sinceLastFrame = lastFrameTicks > 0 ? now - lastFrameTime : timeSinceStart;

            // Checks run from most to least severe, and the first match wins.
            if (!_deviceProvider.IsValid || errorRate > 0.1)
            {
                status = CaptureHealthStatus.Failed;
            }
            else if (errorRate > 0.05 || sinceLastFrame > StaleFrameAge)
            {
                status = CaptureHealthStatus.Unhealthy;
            }
            else if (errorRate > 0.01 || dropRate > 0.05)
            {
                status = CaptureHealthStatus.Degraded;
            }
            else
            {
                status = CaptureHealthStatus.Healthy;
            }
        }

        return new CaptureHealthMetrics(
            framesCaptured,
            framesDropped,
            currentFps,
            lastFrameTime,
            timeSinceStart,
            status == CaptureHealthStatus.Healthy,
            status,
            averageFps,
            errors,
            sizeChanges,
            errorRate,
            dropRate
        );
    }

    /// <summary>
    /// Returns None unless the environment is Development. Otherwise the variable's trimmed,
    /// lower-cased value picks the mode, and any other value means None.
    /// </summary>
    private static StallSimulation ReadStallSimulation()
    {
        // Development only: DOTNET_ENVIRONMENT, falling back to ASPNETCORE_ENVIRONMENT.
        var environment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT")
                       ?? Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        if (!string.Equals(environment, "Development", StringComparison.OrdinalIgnoreCase))
            return StallSimulation.None;

        return Environment.GetEnvironmentVariable(SimulateStallVariable)?.Trim().ToLowerInvariant() switch
        {
            "recover" => StallSimulation.Recover,
            "persist" => StallSimulation.Persist,
            _ => StallSimulation.None,
        };
    }

    private long _simulatedStallAtQpc;
    private int _simulatedStallStarts;
    private volatile bool _simulatedStallFrozen;

    public const string SimulateStallVariable = "Capture__SimulateStall";
    private long _captureStartQpc;

    /// <summary>
    /// Arms the simulated stall on the first capture start only; later starts do not arm it again,
    /// and under <see cref="StallSimulation.Recover"/> they clear a stall that already fired.
    /// </summary>
    private void ArmSimulatedStall()
    {
        if (SimulatedStall == StallSimulation.None) return;

        var firstStart = Interlocked.Increment(ref _simulatedStallStarts) == 1;
        if (SimulatedStall == StallSimulation.Recover) _simulatedStallFrozen = false;
        // The deadline is the start QPC plus the delay in counter units; for example, 15 s at a 10
        // MHz counter adds 150,000,000. Later starts store 0, which means disarmed.
        Interlocked.Exchange(ref _simulatedStallAtQpc,
            firstStart
                ? _captureStartQpc + (long)(SimulatedStallAfter.TotalSeconds * Stopwatch.Frequency)
                : 0);
        if (firstStart)
            _logger.LogWarning(
                "{Variable}={Mode} is set - frames stop {After:F0} s into this capture, as if WGC froze (Development only)",
                SimulateStallVariable, SimulatedStall, SimulatedStallAfter.TotalSeconds);
    }

    /// <summary>
    /// Triggers the stall once its time is reached; from then on every frame is dropped as if WGC
    /// stopped delivering, until a session start clears it under <see cref="StallSimulation.Recover"/>.
    /// </summary>
    private bool SimulatedStallActive()
    {
        // Once frozen, the stall stays frozen; only ArmSimulatedStall under Recover unfreezes it.
        if (_simulatedStallFrozen) return true;

        var at = Interlocked.Read(ref _simulatedStallAtQpc);
        if (at == 0)
            return false;

        WasapiInterop.QueryPerformanceCounter(out var now);
        if (now < at)
            return false;

        _simulatedStallFrozen = true;
        // Clearing the deadline makes the freeze and its warning happen only once.
        Interlocked.Exchange(ref _simulatedStallAtQpc, 0);
        _logger.LogWarning("[WGC] Simulated stall ({Variable}={Mode}): frames are no longer delivered",
            SimulateStallVariable, SimulatedStall);
        return true;
    }

    /// <summary>
    /// Called by the timer and by the frame error path. A validation that throws is ignored until
    /// the next tick, and a valid device moves on to the display check. An invalid device with a
    /// reason goes to OnDeviceLost; without a reason nothing happens.
    /// </summary>
    internal void CheckDeviceHealth()
    {
        if (_disposed || !_isCapturing)
            return;

        bool valid;
        DeviceRemovedReason? reason;
        try
        {
            valid = _deviceProvider.TryValidate(out reason);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[WGC] Device check failed");
            return;
        }

        if (valid)
        {
            CheckDisplayMode();
            return;
        }

        if (reason is { } lostReason)
            OnDeviceLost(lostReason);
    }

    /// <summary>
    /// Does nothing while a change is already pending or when the display state is unknown.
    /// Otherwise a mismatch with the pool's HDR state raises the flag, and the next arriving frame
    /// rebuilds the pool.
    /// </summary>
    internal void CheckDisplayMode()
    {
        if (Volatile.Read(ref _displayModeChanged) != 0)
            return;

        var display = DisplayQuery(_hwnd);
        if (!display.Known || display.IsHdr == _isHdrCapture)
            return;

        _logger.LogInformation(
            "Capture display changed for window 0x{Hwnd:X} (PID={ProcessId}): now {Display} - rebuilding the capture pool as {Format}",
            _hwnd.ToInt64(), _processId, display, display.IsHdr ? "FP16 scRGB" : "BGRA8");
        Interlocked.Exchange(ref _displayModeChanged, 1);
    }

    /// <summary>
    /// The first caller since BeginStart wins; any later failure for the same start is dropped.
    /// </summary>
    private void RaiseCaptureFailed(CaptureFailure failure)
    {
        if (Interlocked.Exchange(ref _failureRaised, 1) != 0)
            return;

        CaptureFailed?.Invoke(failure);
    }

    /// <summary>
    /// Returns true at once for a usable device; otherwise it tries to recreate the device.
    /// Cancellation by the caller's token propagates, while any other failure, including a
    /// cancellation the caller did not request, returns false.
    /// </summary>
    public async Task<bool> EnsureDeviceAsync(CancellationToken ct = default)
    {
        if (_deviceProvider.TryValidate(out var reason))
            return true;

        _logger.LogWarning("[WGC] The GPU device is not usable ({Reason}); recreating it before capture starts",
            reason?.ToString() ?? "no device");

        try
        {
            var recreated = await _deviceProvider.RecreateAsync(ct).ConfigureAwait(false);
            if (recreated)
                _logger.LogInformation("[WGC] GPU device recreated; capture can start");
            else
                _logger.LogError("[WGC] GPU device could not be recreated; capture start will fail and be retried");
            return recreated;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[WGC] GPU device recreation failed");
            return false;
        }
    }

    /// <summary>
    /// The call runs on a pool thread so that a hang can be abandoned. Past CreateSessionTimeout it
    /// throws TimeoutException and leaves the task running, and cancelling token makes Wait throw
    /// OperationCanceledException. A single inner failure is rethrown with its original stack
    /// rather than wrapped.
    /// </summary>
    internal GraphicsCaptureSession CreateCaptureSessionWithTimeout(Direct3D11CaptureFramePool pool, GraphicsCaptureItem item, CancellationToken token = default)
    {
        var create = CreateSessionCall;
        var task = Task.Run(() => create(pool, item));
        try
        {
            if (!task.Wait((int)CreateSessionTimeout.TotalMilliseconds, token))
            {
                throw new TimeoutException(
                    $"CreateCaptureSession timed out after {CreateSessionTimeout.TotalSeconds:F0} seconds - WGC API deadlock");
            }
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Count == 1)
        {
            ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw();
        }

        // Reached only after the task has completed successfully.
        return task.Result;
    }

    /// <summary>
    /// Called from the frame thread. Under the lock it snapshots the item, pool, handle and HDR
    /// state, commits the new size, clears the display flag and sets _recreating. It then tries an
    /// in-place Recreate that keeps the session. Returns false when there is nothing to recreate,
    /// and true when another recreation is already running or after cancellation.
    /// </summary>
    private bool RecreateFramePool(SizeInt32 newSize, bool sizeChanged)
    {
        CancellationToken token;
        GraphicsCaptureItem item;
        Direct3D11CaptureFramePool pool;
        nint hwnd;
        bool wasHdr;

        lock (_stateLock)
        {
            if (!_isCapturing || _captureCts is null)
                return false;
            if (_recreating)
                return true;
            if (_captureItem is null || _framePool is null)
                return false;

            _logger.LogInformation("Recreating frame pool for {Reason}: {OldWidth}x{OldHeight} -> {NewWidth}x{NewHeight}",
                sizeChanged ? "size change" : "display mode change",
                _currentSize.Width, _currentSize.Height, newSize.Width, newSize.Height);

            token = _captureCts.Token;
            item = _captureItem;
            pool = _framePool;
            hwnd = Volatile.Read(ref _hwnd);
            wasHdr = _isHdrCapture;

            // Committing the size before the work means frames at the new size no longer trigger
            // another recreation.
            _currentSize = newSize;
            _framePoolGeneration++;
            if (sizeChanged)
                Interlocked.Increment(ref _sizeChanges);
            Interlocked.Exchange(ref _displayModeChanged, 0);
            _recreating = true;
        }

        try
        {
            var display = HdrDisplayInfo.QueryForWindow(hwnd, _logger);
            // An unknown display state keeps the previous format.
            var isHdr = display.Known ? display.IsHdr : wasHdr;
            var format = isHdr ? DirectXPixelFormat.R16G16B16A16Float : DirectXPixelFormat.B8G8R8A8UIntNormalized;
            if (wasHdr != isHdr)
            {
                _logger.LogInformation("HDR state changed across pool recreation: {Was} -> {Now} ({Display})",
                    wasHdr ? "HDR" : "SDR", isHdr ? "HDR" : "SDR", display);
            }

            token.ThrowIfCancellationRequested();
            RecreatePoolCall(pool, _deviceProvider.WinRTDevice, format, newSize);

            lock (_stateLock)
            {
                // A stop during Recreate takes priority; the catch below clears _recreating.
                token.ThrowIfCancellationRequested();
                _isHdrCapture = isHdr;
                _poolFormat = format;
                _recreating = false;
            }

            _logger.LogDebug("Frame pool recreated in place (generation {Generation})", _framePoolGeneration);
            return true;
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            lock (_stateLock)
            {
                _recreating = false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Frame pool could not be recreated in place (0x{HResult:X8}) - rebuilding the pool and the capture session",
                ex.HResult);
        }

        // Reached only after the in-place attempt has failed. _recreating is still set, so frames
        // stay discarded during the rebuild.
        return RebuildFramePoolAndSession(newSize, token, item, hwnd, wasHdr);
    }

    /// <summary>
    /// Disposes the old pool and session under the lock, builds new ones for the same item outside
    /// it, and publishes them under the lock again. Every path clears _recreating. Cancellation
    /// returns true quietly; other failures raise FramePoolRecreationFailed and stop capture.
    /// </summary>
    private bool RebuildFramePoolAndSession(SizeInt32 newSize, CancellationToken token, GraphicsCaptureItem item, nint hwnd, bool wasHdr)
    {
        lock (_stateLock)
        {
            // A stop that happened in the meantime leaves nothing to rebuild.
            if (token.IsCancellationRequested || !_isCapturing || _framePool is null)
            {
                _recreating = false;
                return true;
            }

            _framePool.FrameArrived -= OnFrameArrivedInternal;
            _captureSession?.Dispose();
            _framePool.Dispose();
            _captureSession = null;
            _framePool = null;
        }

        Direct3D11CaptureFramePool? framePool = null;
        GraphicsCaptureSession? session = null;
        var sessionCreationPending = false;
        try
        {
            // Short pause that ends early on cancellation.
            token.WaitHandle.WaitOne(30);
            token.ThrowIfCancellationRequested();

            var display = HdrDisplayInfo.QueryForWindow(hwnd, _logger);
            var isHdr = display.Known ? display.IsHdr : wasHdr;
            var format = isHdr ? DirectXPixelFormat.R16G16B16A16Float : DirectXPixelFormat.B8G8R8A8UIntNormalized;
            if (wasHdr != isHdr)
            {
                _logger.LogInformation("HDR state changed across pool recreation: {Was} -> {Now} ({Display})",
                    wasHdr ? "HDR" : "SDR", isHdr ? "HDR" : "SDR", display);
            }

            framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(_deviceProvider.WinRTDevice, format, 2, newSize);
            sessionCreationPending = true;
            session = CreateCaptureSessionWithTimeout(framePool, item, token);
            sessionCreationPending = false;

            try
            {
                session.IsCursorCaptureEnabled = false;
                _logger.LogDebug("Disabled cursor capture on pool recreation");
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to disable cursor capture on pool recreation");
            }

            TryDisableCaptureBorder(session, "pool recreation");
            TryCapUpdateRate(session, "pool recreation");

            lock (_stateLock)
            {
                // Cleared before the cancellation check, so the flag goes down even after a stop;
                // the catch then disposes the unpublished locals.
                _recreating = false;
                token.ThrowIfCancellationRequested();

                _isHdrCapture = isHdr;
                _poolFormat = format;
                _framePool = framePool;
                _captureSession = session;
                framePool = null;
                session = null;

                _framePool.FrameArrived += OnFrameArrivedInternal;
                _captureSession.StartCapture();
            }

            _logger.LogDebug("Frame pool and session rebuilt (generation {Generation})", _framePoolGeneration);
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Objects that an abandoned session creation may still be using are left alone.
            if (!sessionCreationPending)
                DisposeQuietly(session, framePool);

            lock (_stateLock)
            {
                _recreating = false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to recreate frame pool");

            if (!sessionCreationPending)
                DisposeQuietly(session, framePool);

            lock (_stateLock)
            {
                _recreating = false;
            }

            var failure = new CaptureFailure(
                ex.Message,
                CaptureFailureCause.FramePoolRecreationFailed,
                ex.HResult,
                ex,
                null,
                _processId,
                (newSize.Width, newSize.Height),
                DateTimeOffset.UtcNow);

            // The failure is raised before StopCapture, in the same order as on device loss.
            RaiseCaptureFailed(failure);
            StopCapture();
            return false;
        }
    }

    /// <summary>
    /// Looks up the border setting by reflection, so the same code runs when the projection lacks
    /// that property. It is only tried on build 22000 or later, and every failure is only logged.
    /// </summary>
    private void TryDisableCaptureBorder(GraphicsCaptureSession session, string context)
    {
        if (!IsWindows11OrLater())
        {
            _logger.LogDebug("Not Windows 11, skipping border suppression ({Context})", context);
            return;
        }

        try
        {
            var property = session.GetType().GetProperty("IsBorderRequired");
            if (property is not null && property.PropertyType == typeof(bool))
            {
                property.SetValue(session, false);
                _logger.LogInformation("Successfully disabled WGC capture border via reflection ({Context})", context);
            }
            else
            {
                _logger.LogDebug("IsBorderRequired property not available, cannot disable border ({Context})", context);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to disable WGC capture border ({Context})", context);
        }
    }

    private static GraphicsCaptureItem CreateCaptureItemFromHwnd(nint hwnd)
    {
        // A new activation factory is fetched for each call.
        var factory = WinRtActivation.GetGraphicsCaptureItemFactory();
        var iid = IID_IGraphicsCaptureItem;
        var hr = factory.CreateForWindow(hwnd, in iid, out var itemPtr);
        if (hr < 0 || itemPtr == nint.Zero)
            Marshal.ThrowExceptionForHR(hr);

        try
        {
            // The projection wraps the pointer, and the raw reference is released in finally.
            return MarshalInterface<GraphicsCaptureItem>.FromAbi(itemPtr);
        }
        finally
        {
            Marshal.Release(itemPtr);
        }
    }

    private static bool IsWindows11OrLater()
    {
        var version = Environment.OSVersion.Version;
        // Windows 11 still reports major version 10, so the build number decides: 10.0.22000 and
        // later count, while 10.0.19045 does not.
        return version.Major > 10 || (version.Major == 10 && version.Build >= 22000);
    }

    /// <summary>
    /// Maps the removal reason to a failure cause, raises CaptureFailed and stops capture. It is
    /// ignored after disposal or when not capturing, so a second signal from the event or the timer
    /// finds nothing to stop.
    /// </summary>
    private void OnDeviceLost(DeviceRemovedReason reason)
    {
        if (_disposed || !_isCapturing)
            return;

        _logger.LogError("[WGC] GPU device lost while capturing window 0x{Hwnd:X} (PID={ProcessId}): {Reason}; stopping capture",
            _hwnd.ToInt64(), _processId, reason);

        var cause = reason switch
        {
            DeviceRemovedReason.Removed => CaptureFailureCause.DeviceRemoved,
            DeviceRemovedReason.Reset => CaptureFailureCause.DeviceReset,
            DeviceRemovedReason.Hung => CaptureFailureCause.DeviceHung,
            _ => CaptureFailureCause.Unknown,
        };

        var failure = new CaptureFailure(
            $"D3D11 device lost: {reason}",
            cause,
            null,
            null,
            null,
            _processId,
            (_currentSize.Width, _currentSize.Height),
            DateTimeOffset.UtcNow);

        RaiseCaptureFailed(failure);
        StopCapture();
    }

    /// <summary>
    /// The flag is set under the lock, so concurrent calls run the rest only once and BeginStart
    /// rejects new starts. The device subscription is then dropped and any capture stopped.
    /// </summary>
    public void Dispose()
    {
        lock (_stateLock)
        {
            if (_disposed)
                return;
            _disposed = true;
        }

        _deviceProvider.DeviceLost -= OnDeviceLost;
        StopCapture();
    }
}
