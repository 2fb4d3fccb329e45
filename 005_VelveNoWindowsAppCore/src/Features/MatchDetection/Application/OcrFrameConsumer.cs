using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using DomainPorts = VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using OpenCvSharp;
using VelveNo.WindowsApp.Core.Host.Ipc;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Continuous OCR frame consumer that processes frames from the OCR frame stream.
/// 
/// Latest-frame semantics: keeps only the newest frame, drops older ones, and processes on a timer interval.
/// Lifecycle integration: starts OCR pipeline when gameplay begins, stops when returning to lobby.
/// </summary>
public sealed class OcrFrameConsumer : IDisposable
{
    internal const int OcrFramesPerSecond = 10;

    private readonly ILogger<OcrFrameConsumer> _logger;
    private readonly IOptionsMonitor<OcrConsumerOptions> _optionsMonitor;
    private readonly IEventBus _eventBus;
    private readonly IPolicyStrategyFactory _strategyFactory;
    private readonly IOcrComponentFactory _componentFactory;
    private readonly IClock _clock;
    private readonly IOcrMetricsCollector _metrics;
    private readonly ISurfaceConverter _surfaceConverter;
    private readonly SessionDetectionCoordinator? _sessionCoordinator;

    private IPolicyDetectionStrategy? _strategy;
    private IFrameSampler? _sampler;
    private IOcrPipeline? _pipeline;
    private IOcrAggregator? _aggregator;
    private IEventInference? _inference;
    private IRegionPlanner? _regionPlanner;
    private readonly IRegionReadGate _readGate;

    // session and game tracking
    private GameSessionId? _currentSessionId;
    private string? _currentGameId;
    private DetectionContext? _currentContext;
    private CancellationTokenSource? _sessionCts;

    // frame subscription and processing (inherent wiring, not pluggable components)
    private IFrameSubscription? _frameSubscription;
    private Task? _frameReaderTask;
    private volatile FramePacket? _latestFrame;
    private int _frameSequence;

    // timer for OCR processing
    private Timer? _ocrTimer;
    private bool _timerArmed;
    private bool _timerSuspended;
    private readonly object _timerLock = new();

    // event subscriptions (inherent wiring)
    private IDisposable? _phaseChangeSubscription;
    private IDisposable? _gameSwitchRequestedSubscription;
    private IDisposable? _optionsChangeSubscription;

    // lifecycle state
    private bool _isStarted;
    private int _disposed;

    // parallelism control to avoid concurrent processing overload
    private readonly SemaphoreSlim _processingSemaphore = new(1, 1);
    private readonly SemaphoreSlim _lifecycleLock = new(1, 1);

    // phase tracking for OCR timing
    private volatile GamePhase _currentPhase = GamePhase.InLobby;
    private DateTimeOffset _lastPhaseChangeTime = DateTimeOffset.MinValue;
    private int _phaseVersion;                  // stamped at capture; gates stale OCR at processing

    // Frame timing instrumentation
    private DateTimeOffset _lastFrameArrivalTime;
    private DateTimeOffset _lastOcrProcessTime;

    // region cadence: rotates EveryFrame alternation across consecutive frames (idle CPU guard)
    private readonly RegionReadCadence _readCadence = new();

    public OcrFrameConsumer(
        ILogger<OcrFrameConsumer> logger,
        IOptionsMonitor<OcrConsumerOptions> optionsMonitor,
        IEventBus eventBus,
        IPolicyStrategyFactory strategyFactory,
        IOcrComponentFactory componentFactory,
        IClock clock,
        IOcrMetricsCollector metrics,
        ISurfaceConverter surfaceConverter,
        SessionDetectionCoordinator? sessionCoordinator = null)
    {
        _logger = logger;
        _optionsMonitor = optionsMonitor;
        _eventBus = eventBus;
        _strategyFactory = strategyFactory;
        _componentFactory = componentFactory;
        _clock = clock;
        _metrics = metrics;
        _surfaceConverter = surfaceConverter;
        _sessionCoordinator = sessionCoordinator;
        // The gate reads back the latest aggregated text for a region and checks it against the
        // active strategy's catalog; with no aggregator the lookup yields null, and with no
        // strategy every text counts as a catalog match.
        _readGate = new RegionReadGate(
            regionId =>
                _aggregator?.GetAggregatedResults().RegionTexts.TryGetValue(regionId, out string? text) == true
                    ? text
                    : null,
            (text, catalogRef, threshold, ids) =>
                _strategy?.MatchesCatalog(text, catalogRef, threshold, ids) ?? true);
    }


    /// <summary>
    /// Starts the OCR consumer for the specified session and game.
    /// Subscribes to frame bus and begins processing pipeline.
    /// </summary>
    public async Task StartAsync(
        GameSessionId sessionId,
        string gameId,
        int screenWidth,
        int screenHeight,
        IFrameBus frameBus,
        GamePhase? initialPhase = null,
        CancellationToken ct = default)
    {
        await _lifecycleLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _logger.LogInformation(
                "[consumer] start session={Session} started={IsStarted} prev={Prev}",
                sessionId, _isStarted, _currentSessionId);

            // A start for the same session only refreshes the game id and, if given, the phase;
            // the existing wiring, timer and components stay in place.
            if (_isStarted)
            {
                // Idempotent for a replayed start, but never stay bound to an old session. A session switch
                // must tear the old wiring down before binding to the new session's subject - otherwise this
                // consumer keeps capturing from the previous match's subject and the new
                // session's events are never read.
                if (_currentSessionId == sessionId)
                {
                    _currentGameId = gameId;
                    if (initialPhase != null)
                    {
                        _currentPhase = initialPhase.Value;
                        // Version 0 is the baseline; a later event or reconciliation with any
                        // higher version supersedes this snapshot.
                        _phaseVersion = 0;   // authoritative snapshot: reset monotonic token
                        _sampler?.UpdatePhase(initialPhase.Value);
                        _logger.LogDebug("[consumer] already started; refreshed phase to {Phase}", initialPhase);
                    }
                    return;
                }
                _logger.LogInformation("[consumer] start for session={Session} while bound to session={Prev} - stopping the old wiring and binding to the new session's frame bus", sessionId, _currentSessionId);
                // Teardown runs under the same lifecycle lock, so the old session is fully unwired
                // before the new one binds.
                await TeardownAsync().ConfigureAwait(false);
            }

            // Bind and wire up. If anything below throws, clean the half-wired state up and treat the consumer as
            // stopped -- otherwise it is left reporting a session it is not actually serving.
            try
            {
                await WireAsync(sessionId, gameId, screenWidth, screenHeight, frameBus, initialPhase, ct).ConfigureAwait(false);
                _isStarted = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[consumer] start failed for session={Session}; rolling back the partial wiring", sessionId);
                // Teardown tolerates partly assigned fields (each step null-checks), which is what
                // lets it undo whatever WireAsync had reached before throwing.
                await TeardownAsync().ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>Wires the consumer to a session's frame bus + event bus and starts the read loop and the OCR
    /// timer. Called by StartAsync (already holding the lifecycle lock) on the first start or after tearing
    /// down a previous session. Pair every invocation with TeardownAsync on any failure path so a throw below
    /// can never strand half-wired state.</summary>
    private async Task WireAsync(
        GameSessionId sessionId,
        string gameId,
        int screenWidth,
        int screenHeight,
        IFrameBus frameBus,
        GamePhase? initialPhase,
        CancellationToken ct)
    {
        _currentSessionId = sessionId;
        _currentGameId = gameId;

        // Initialize phase from parameter if initial snapshot supplied (cold start)
        if (initialPhase != null)
        {
            _currentPhase = initialPhase.Value;
            _phaseVersion = 0;   // authoritative snapshot: reset monotonic token
            _logger.LogDebug("[consumer] phase initialized to {Phase}", _currentPhase);
        }

        // Subscribe to phase changes to track current phase for timing
        _logger.LogInformation("[phase] SUBSCRIBING to MatchPhaseChangedEvent for session={Session}", sessionId);
        _phaseChangeSubscription = _eventBus.Subscribe<MatchPhaseChangedEvent>(OnPhaseChanged);

        // Subscribe to game switch events to handle gameplay game switching
        _gameSwitchRequestedSubscription = _eventBus.Subscribe<GameSwitchRequested>(OnGameSwitchRequestedAsync);

        // Subscribe to policy configuration changes for dynamic updates
        _optionsChangeSubscription = _optionsMonitor.OnChange(OnOptionsChanged);

        // Create session cancellation token
        _sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        _logger.LogDebug("[ocr] Starting OCR consumer for session {SessionId}, initial setup beginning", sessionId);

        _currentContext = new DetectionContext(
            null, null, null, null, null, null, null)
        {
            VerticalResolution = screenHeight,
            AspectRatio = GetAspectRatio(screenWidth, screenHeight),
            Locale = CultureInfo.CurrentUICulture.Name,
            Platform = Environment.Is64BitOperatingSystem ? "win64" : "win32",
            Renderer = "dx12",
            Theme = "dark",
            DisplayProfile = GetDisplayProfile(screenHeight)
        };

        // Resolve strategy BEFORE creating OCR components. Verified dependency chain:
        // OcrAggregator reads DetectionRetentionWindow from strategy on construction,
        // OcrInferenceService stores strategy reference for per-call context enrichment,
        // RegionPlanner reads RegionProvider from strategy.
        _strategy = await _strategyFactory.CreateAndFreezeAsync(gameId, _currentContext, ct);

        var options = _optionsMonitor.CurrentValue;

        _sampler = _componentFactory.CreateSampler(options);

        _pipeline = _componentFactory.CreatePipeline();
        _aggregator = _componentFactory.CreateAggregator(options);
        _inference = _componentFactory.CreateInference();
        _regionPlanner = _componentFactory.CreateRegionPlanner();

        _sampler.UpdateConfiguration((ISamplingConfiguration)_strategy);   // ISamplingConfiguration
        _sampler.OnDegradation += OnSamplingDegradation;
        _inference.UpdateStrategy(_strategy);      // IEventCatalog + IEventDetectionPolicy
        _regionPlanner.UpdateStrategy(_strategy);  // IRegionRouter


        // Initialize sampler with current phase
        _sampler.UpdatePhase(_currentPhase);
        _logger.LogDebug("[phase] OcrFrameConsumer initialized with phase={Phase} ver={Ver}", _currentPhase, _phaseVersion);
        
        // Subscribe to OCR frame bus with single-slot latest-only semantics
        var frameOptions = new FrameStreamOptions(
            Capacity: 1, // Single item capacity
            DropPolicy: DropPolicy.DropOldest, // Drop older items
            BlockOnFull: false, // Use DropPolicy.DropOldest instead
            HighWatermark: null, // No token pool limit
            LowWatermark: null, // No memory limit
            FramesPerSecond: OcrFramesPerSecond // Match sampler target
        );

        // Start consuming frames
        _frameSubscription = frameBus.Subscribe(FrameStreamKind.Ocr, frameOptions);
        // The token is captured into a local so the reader keeps the session's token even after
        // teardown nulls _sessionCts.
        var readerToken = _sessionCts.Token;
        _frameReaderTask = Task.Run(() => ReadFramesAsync(readerToken));

        // Arm the single timer at the sampler's current interval; it is recreated whenever the
        // phase (and with it the sampler's interval) changes.
        var interval = _sampler?.CurrentSamplingInterval ?? TimeSpan.FromMilliseconds(1000);
        // A zero due time fires the first tick immediately; with no sampler the period falls back
        // to one second.
        ArmTimer(TimeSpan.Zero, interval);

        _logger.LogInformation(
            "[ocr] OCR consumer started with latest-frame semantics: Session={SessionId}, Game={GameId}, Resolution={Width}x{Height}, Phase={Phase}, PhaseVer={Ver}, Interval={IntervalMs}ms",
            sessionId, gameId, screenWidth, screenHeight, _currentPhase, _phaseVersion, interval.TotalMilliseconds);
    }

    /// <summary>
    /// Stops processing when lifecycle dictates LOBBY (not after every frame).
    /// </summary>
    public async Task StopAsync(GameSessionId? requestingSessionId = null)
    {
        await _lifecycleLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_isStarted)
                return;

            // Check if the stop request is from the current session
            if (requestingSessionId.HasValue && requestingSessionId.Value != _currentSessionId)
            {
                _logger.LogDebug(
                    "[consumer] Ignoring stop request from session {RequestingSession} - current session is {CurrentSession}",
                    requestingSessionId.Value, _currentSessionId);
                return;
            }

            await TeardownAsync().ConfigureAwait(false);
        }
        finally
        {
            _lifecycleLock.Release();
        }
    }

    /// <summary>Tears down the consumer's current session: disarms the timer, releases the frame subscription,
    /// cancels and drains the reader task, releases the sampler hook, pipeline, strategy and per-session
    /// components, and unhooks the phase, option and game-switch event subscriptions.
    /// Callers must hold _lifecycleLock (StartAsync and StopAsync both already do).</summary>
    private async Task TeardownAsync()
    {
        // CRITICAL: Set _isStarted = false FIRST to prevent new frame events during cleanup
        _isStarted = false;

        if (_currentSessionId != null)
        {
            _logger.LogInformation("Stopping OCR consumer for session {SessionId}", _currentSessionId);
        }

        // Dispose the timer now
        var ocrTimer = DisarmTimer();
        if (ocrTimer != null)
        {
            await ocrTimer.DisposeAsync().ConfigureAwait(false);
        }

        // Unsubscribe from frame bus
        if (_frameSubscription != null)
        {
            await _frameSubscription.DisposeAsync().ConfigureAwait(false);
            _frameSubscription = null;
        }

        // Stop frame reader task
        _sessionCts?.Cancel();
        // The slot is cleared here and again at the end, since the reader can still publish one
        // frame between cancellation and its exit.
        Interlocked.Exchange(ref _latestFrame, null)?.Dispose();
        if (_frameReaderTask != null)
        {
            try
            {
                await _frameReaderTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation token is triggered
            }
        }
        _frameReaderTask = null;

        // Reset phase tracking state (new session starts in lobby)
        _currentPhase = GamePhase.InLobby;
        // Resetting to version 0 matches the start paths, which also treat 0 as the fresh baseline
        // for the monotonic phase token.
        _phaseVersion = 0;

        // Unsubscribe from sampler degradation events
        if (_sampler != null)
        {
            _sampler.OnDegradation -= OnSamplingDegradation;
        }

        // Dispose strategy (handles unfreezing and cleanup)
        _strategy?.UnfreezePolicy();
        _strategy?.Dispose();

        // Dispose pipeline (may wait for in-flight tasks)
        _sampler?.Dispose();
        await (_pipeline?.DisposeAsync() ?? ValueTask.CompletedTask);

        _aggregator?.Dispose();
        _inference?.Dispose();
        _regionPlanner?.Dispose();

        // Release factory scopes/decorations after every per-session port returned to its
        // factory above.
        _strategy = null; _sampler = null; _pipeline = null;
        _aggregator = null; _inference = null; _regionPlanner = null;
        await _componentFactory.ReleaseScopesAsync().ConfigureAwait(false);

        // Unsubscribe from phase change events
        if (_phaseChangeSubscription != null)
        {
            _logger.LogDebug("[phase] unsubscribed session={Session}", _currentSessionId);
            _phaseChangeSubscription.Dispose();
            _phaseChangeSubscription = null;
        }

        // Unsubscribe from game switch events
        _gameSwitchRequestedSubscription?.Dispose();
        _gameSwitchRequestedSubscription = null;

        // Unsubscribe from policy change events
        _optionsChangeSubscription?.Dispose();
        _optionsChangeSubscription = null;

        // Clean up cancellation
        _sessionCts?.Dispose();
        _sessionCts = null;

        // Set subscription to null after dispose (but keep _isStarted = false)
        _frameSubscription = null;

        // Clear latest frame
        Interlocked.Exchange(ref _latestFrame, null)?.Dispose();
        _frameSequence = 0;

        // Clean up fields only after all operations complete
        _currentSessionId = null;
        _currentGameId = null;
        _currentContext = null;
    }

    /// <summary>
    /// Reads frames from the bus using latest-frame semantics.
    /// Always keeps only the newest frame and drops older ones.
    /// </summary>
    private async Task ReadFramesAsync(CancellationToken ct)
    {
        // The reader runs once per wiring; if the subscription or sampler is missing it ends
        // immediately and no frames are consumed for that session.
        if (_frameSubscription == null || _sampler == null)
            return;

        _logger.LogTrace("Frame reader started for session {SessionId} using latest-frame semantics", _currentSessionId);

        try
        {
            await foreach (var refCountedFrame in _frameSubscription.Reader.ReadAllAsync(ct))
            {
                // Each frame's reader reference is released once OnFrameReceived returns,
                // including on its early returns for a missing sampler or surface.
                using (refCountedFrame)
                {
                    OnFrameReceived(refCountedFrame);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected during shutdown
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Frame reader failed");
        }

        _logger.LogTrace("Frame reader stopped");
    }

    /// <summary>
    /// Handles incoming frames using latest-frame semantics.
    /// Always replaces any existing frame to ensure we process the newest data.
    /// </summary>
    private void OnFrameReceived(RefCountedFrame refCountedFrame)
    {
        var surface = refCountedFrame.Frame.Surface;
        var timestamp = refCountedFrame.Frame.Timestamp100ns;

        // Frames with no surface, or arriving after teardown nulled the sampler, are skipped
        // before any metrics are counted.
        if (_sampler == null || surface == null)
            return;
        
        _metrics.RecordFrameReceived();

        // PHASE RECONCILIATION: Safety net for lifecycle behavior.
        // If global phase is ahead of sampler phase, update it.
        var now = DateTimeOffset.UtcNow;
        if (_sessionCoordinator is not null
            && _currentSessionId is { } reconcileSid
            && _sessionCoordinator.TryGetPhase(reconcileSid, out var globalPhase, out var globalVer))
        {
            var currentVer = Volatile.Read(ref _phaseVersion);
            var samplerPhase = _currentPhase; // capture for logging

            // A different global phase is adopted even at an equal or lower version, so the
            // coordinator overrides a local phase that diverged; a higher version alone also
            // forces an update and re-times the timer.
            if (globalVer > currentVer || globalPhase != samplerPhase)
            {
                _currentPhase = globalPhase;
                Volatile.Write(ref _phaseVersion, globalVer);
                _lastPhaseChangeTime = now;
                _sampler?.UpdatePhase(globalPhase);
                UpdateTimerInterval();

                _logger.LogDebug(
                    "[consumer.reconcile] Adopted global phase {Phase} v{Ver} (was {OldPhase} v{OldVer})",
                    globalPhase, globalVer, samplerPhase, currentVer);
            }
        }

        // Phase and version are captured after reconciliation so the packet carries the state it
        // was taken under; later changes are judged against this stamp.
        var phaseAtCapture = _currentPhase;
        var versionAtCapture = Volatile.Read(ref _phaseVersion);

        if (_lastFrameArrivalTime != default)
        {
            var arrivalGap = (now - _lastFrameArrivalTime).TotalMilliseconds;
            if (arrivalGap > 100)
            {
                _logger.LogTrace("📊 Frame arrival gap: {Gap:F0}ms (phase: {Phase} v{Ver})",
                    arrivalGap, phaseAtCapture, versionAtCapture);
            }
        }
        _lastFrameArrivalTime = now;

        _metrics.RecordFrameSampled();

        // Generate metadata
        var correlationId = Guid.NewGuid();
        var capturedAt = _clock.UtcNow;
        var sequence = Interlocked.Increment(ref _frameSequence);

        var storedSurface = surface;       // Capture surface reference immediately

        // Keep the shared frame alive until the packet built from it is disposed.
        refCountedFrame.AddRef();


        // Create immutable frame packet that holds the surface + disposal action
        var framePacket = new FramePacket(
            storedSurface,
            timestamp,
            capturedAt,
            correlationId,
            phaseAtCapture,
            versionAtCapture,
            refCountedFrame.Release);

        // Enqueue into the single latest-frame slot.
        var oldFrame = Interlocked.Exchange(ref _latestFrame, framePacket);

        // Dispose the old frame if it exists (this will call our disposal action)
        if (oldFrame != null)
        {
            var age = (now - oldFrame.CapturedAtUtc).TotalMilliseconds;

            _logger.LogTrace("[latest-frame] Replaced frame {OldId} (age={Age:F0}ms) with {NewId} seq={Seq}",
                oldFrame.CorrelationId, age, correlationId, sequence);
            oldFrame.Dispose();
        }
    }


    /// <summary>
    /// OCR timer callback using latest-frame processing.
    /// Always processes the most recent frame on each timer tick.
    /// </summary>
    private void ProcessLatestFrameTimerCallback()
    {
        try
        {
            // The task is not awaited, so the timer thread never blocks; ProcessLatestFrameAsync
            // catches its own exceptions, which is why discarding the task loses none.
            _ = ProcessLatestFrameAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[timer] CRITICAL: Exception in timer callback - timer may have stopped!");
        }
    }



    /// <summary>
    /// Processes the most recent frame with parallelism control.
    /// Handles stale skip and age validation before OCR.
    /// </summary>
    private async Task ProcessLatestFrameAsync()
    {
        bool semaphoreAcquired = false;

        try
        {
            // Check if we can acquire the semaphore (non-blocking)
            var semaphoreWaitStart = System.Diagnostics.Stopwatch.StartNew();
            // A zero timeout makes overlapping ticks return at once instead of queuing, so at most
            // one frame is processed at a time and slow OCR sheds ticks rather than building a
            // backlog.
            semaphoreAcquired = await _processingSemaphore.WaitAsync(0); // 0 timeout = non-blocking check
            semaphoreWaitStart.Stop();

            if (!semaphoreAcquired)
            {
                _logger.LogDebug("[timer] OCR processing already in progress, skipping tick (semaphore check took {WaitMs}ms)", semaphoreWaitStart.ElapsedMilliseconds);
                return; // Skip this timer tick
            }

            if (semaphoreWaitStart.ElapsedMilliseconds > 100)
            {
                _logger.LogWarning("[timer] Semaphore acquisition took {WaitMs}ms - possible blocking detected", semaphoreWaitStart.ElapsedMilliseconds);
            }

            _logger.LogDebug("[timer] Semaphore acquired, processing frame (count now: {Count})", _processingSemaphore.CurrentCount);

            // Get the latest frame
            var frame = Interlocked.Exchange(ref _latestFrame, null);
            if (frame == null)
            {
                _logger.LogDebug("[timer] No frame available for OCR processing (phase={Phase}, ver={Ver})",
                    _currentPhase, _phaseVersion);
                return;
            }

            using (frame)
            {
                // Phase-aware stale skip: using monotonic version instead of timestamp
                var versionNow = Volatile.Read(ref _phaseVersion);
                var versionDrift = versionNow - frame.PhaseVersion;
                var timeSinceChange = _clock.UtcNow - _lastPhaseChangeTime;

                // Drop if difference >= 2, OR == 1 and the change happened more than 500ms ago
                if (versionDrift >= 2 || (versionDrift == 1 && timeSinceChange.TotalMilliseconds > 500))
                {
                    _logger.LogTrace(
                        "[timer] Dropping stale frame {Id} v{Fv}<v{Cv} drift={Drift}",
                        frame.CorrelationId, frame.PhaseVersion, versionNow, versionDrift);
                    _metrics.RecordFrameDropped("stale_phase");
                    return; // using block disposes frame
                }

                // Age drop threshold
                var frameAge = (_clock.UtcNow - frame.CapturedAtUtc).TotalMilliseconds;
                if (frameAge > 5000)
                {
                    _logger.LogTrace("[timer] Dropping old frame {Id} age={Age:F0}ms",
                        frame.CorrelationId, frameAge);
                    _metrics.RecordFrameDropped("too_old");
                    return; // using block disposes frame
                }

                _logger.LogTrace("[timer] Processing frame {Id} age={Age:F0}ms phase={Phase} v{Ver}",
                    frame.CorrelationId, frameAge, frame.PhaseAtCapture, frame.PhaseVersion);

                // Process the latest frame
                var cancellationToken = _sessionCts?.Token ?? CancellationToken.None;
                await ProcessFrameAsync(frame, cancellationToken);
                // using block disposes frame after processing completes
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[timer] Failed to process latest frame");
        }
        finally
        {
            // Only release semaphore if we successfully acquired it
            if (semaphoreAcquired)
            {
                try
                {
                    _processingSemaphore.Release();
                    _logger.LogDebug("[timer] Semaphore released (count now: {Count})", _processingSemaphore.CurrentCount);
                }
                catch (ObjectDisposedException)
                {
                    // A tick acquired the semaphore just before disposal disposed it; benign teardown race.
                    _logger.LogDebug("[timer] Consumer disposed during a tick; semaphore already gone");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[timer] Failed to release processing semaphore");
                }
            }
        }
    }

    /// <summary>Live-recreates the timer at the sampler's current interval (same callback). No-op when
    /// UNARMED or SUSPENDED: a game switch resumes via the sampler's CURRENT interval, and recreating
    /// over a suspension (or a dead timer) would fight the game switch and race a teardown's disarm.</summary>
    private void UpdateTimerInterval()
    {
        var newInterval = _sampler?.CurrentSamplingInterval;
        if (newInterval == null)
        {
            return; // no sampler to take the new interval from
        }
        lock (_timerLock)
        {
            // Only an armed, unsuspended timer is recreated; a suspended one picks up the
            // sampler's interval when the game switch resumes it.
            if (!_timerArmed || _timerSuspended)
            {
                return; // disarmed (teardown) or suspended (game switch) - the new interval applies on resume
            }
            // The recreated timer fires immediately, so a phase change gets a read at the new
            // cadence without waiting a full period.
            ReplaceTimerLocked(TimeSpan.Zero, newInterval.Value);
            _logger.LogInformation(
                "[timer] Recreated OCR timer with interval {IntervalMs}ms for phase {Phase} (firing immediately)",
                newInterval.Value.TotalMilliseconds, _currentPhase);
        }
    }

    // Marks the timer armed and (re)creates it under _timerLock.
    private void ArmTimer(TimeSpan dueTime, TimeSpan period)
    {
        lock (_timerLock)
        {
            _timerArmed = true;
            _timerSuspended = false;
            ReplaceTimerLocked(dueTime, period);
        }
    }

    // Returns the timer for the caller to dispose OUTSIDE the lock.
    private Timer? DisarmTimer()
    {
        lock (_timerLock)
        {
            _timerArmed = false;
            _timerSuspended = false;
            var old = _ocrTimer;
            _ocrTimer = null;
            return old;
        }
    }

    private Timer? SuspendTimer()
    {
        lock (_timerLock)
        {
            _timerSuspended = true;
            var old = _ocrTimer;
            _ocrTimer = null;
            return old;
        }
    }

    // NEVER resurrects an unarmed slot: StopAsync disarms under _lifecycleLock and no stop can
    // interleave the resume path.
    private bool ResumeTimer(TimeSpan dueTime, TimeSpan period)
    {
        lock (_timerLock)
        {
            // Suspension is cleared even when unarmed, so a later ArmTimer starts from a clean
            // state.
            _timerSuspended = false;
            if (!_timerArmed)
            {
                return false;
            }
            ReplaceTimerLocked(dueTime, period);
            return true;
        }
    }

    private void ReplaceTimerLocked(TimeSpan dueTime, TimeSpan period)
    {
        var oldTimer = _ocrTimer;
        _ocrTimer = null;
        // Synchronous Dispose does not wait for a callback already running; that overlap is
        // handled by the processing semaphore.
        oldTimer?.Dispose();   // disposing any old timer is expected now that we take the adaptive interval
        _ocrTimer = new Timer(_ => ProcessLatestFrameTimerCallback(), null, dueTime, period);
    }

    private async Task ProcessFrameAsync(FramePacket packet, CancellationToken ct)
    {
        if (_strategy == null || _regionPlanner == null || _pipeline == null ||
            _aggregator == null || _inference == null || _currentContext == null)
        {
            _logger.LogError(
                "[ocr] CRITICAL: Cannot process frame - null components detected. " +
                "strategy={Strategy} regionPlanner={RegionPlanner} " +
                "pipeline={Pipeline} aggregator={Aggregator} inference={Inference} context={Context}",
                _strategy != null, _regionPlanner != null, _pipeline != null,
                _aggregator != null, _inference != null, _currentContext != null);
            return;
        }

        // Phase-aware stale skip: verify state at processing time
        var versionNow = Volatile.Read(ref _phaseVersion);
        var versionDrift = versionNow - packet.PhaseVersion;
        var timeSinceChange = _clock.UtcNow - _lastPhaseChangeTime;

        // Drop if difference >= 2, OR == 1 and the change happened more than 500ms ago
        if (versionDrift >= 2 || (versionDrift == 1 && timeSinceChange.TotalMilliseconds > 500))
        {
            _logger.LogDebug(
                "[drop] stale at processing frame={Id} v{Fv}<v{Cv} drift={Drift} timeSinceChange={Time:F0}ms",
                packet.CorrelationId, packet.PhaseVersion, versionNow, versionDrift, timeSinceChange.TotalMilliseconds);
            _metrics.RecordFrameDropped("stale_at_processing");
            return;
        }

        // Timing instrumentation: Track OCR processing time
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var options = _optionsMonitor.CurrentValue;
        System.Diagnostics.Stopwatch? ocrSw = null;

        // Use the actual phase at capture time for OCR, not the potentially updated current phase
        // This prevents race conditions where phase changes during async processing
        var phase = packet.PhaseAtCapture;

        // Log frame age for diagnostics
        var frameAge = (_clock.UtcNow - packet.CapturedAtUtc).TotalMilliseconds;
        if (frameAge > 100)
        {
            _logger.LogTrace("⏳ Processing frame age: {Age:F0}ms", frameAge);
        }

        try
        {
            // Get regions for current phase
            var regionPlan = _regionPlanner.GetRegionsForPhase(phase, _currentContext);

            _logger.LogTrace("[roi] resolved roiSet={RoiSet} for phase={Phase} frame={FrameId}",
                regionPlan.RoiSetId, phase, packet.CorrelationId);

            if (options.EnableDebugLogging)
            {
                _logger.LogTrace(
                    "[OCR Debug] Processing frame for phase {Phase}, SessionId: {SessionId}, GameId: {GameId}",
                    phase, _currentSessionId, _currentGameId);

                _logger.LogTrace(
                    "[OCR Debug] Region plan: {RoiSetId} with {RegionCount} regions",
                    regionPlan.RoiSetId, regionPlan.Regions.Count);

                if (regionPlan.Regions.Count > 0)
                {
                    foreach (var region in regionPlan.Regions.Take(3))
                    {
                        _logger.LogTrace(
                            "[OCR Debug]   Region {Id}: Bounds=({X:F3}, {Y:F3}, {W:F3}, {H:F3}), Priority={Priority}, MinConfidence={MinConfidence:F2}",
                            region.Id, region.X, region.Y, region.Width, region.Height,
                            region.Priority, region.MinConfidence ?? 0.75);
                    }
                }
            }

            // Diagnostic: Warn if no regions configured - OCR pipeline will skip processing
            if (regionPlan.Regions.Count == 0)
            {
                _logger.LogError(
                    "[ocr] CRITICAL: No regions configured for phase {Phase} - OCR processing skipped. " +
                    "Strategy frozen: {IsFrozen}, GameId: {GameId}. " +
                    "This likely indicates strategy was not frozen before phase transition.",
                    phase, _strategy?.IsFrozen ?? false, _currentGameId);
                return;
            }

            // Save debug images if enabled (middleware-style filtering)
            if (options.SaveDebugImages)
            {
                await SaveDebugImagesAsync(packet, regionPlan, phase, options, ct);
            }

            // DEBUG OPTIONS: Save clean unmodified frames if enabled (for testing only)
            // This is an OR condition with SaveDebugImages - both can be true simultaneously
            if (options.SaveCleanFrames)
            {
                // Running unfiltered diagnostic checks saving every frame regardless of debug image settings
                await SaveCleanFrameAsync(packet, regionPlan, phase, options, ct);
            }

            // Region set for this iteration (rotated, or full once confirmed)
            var readSet = _readCadence.Next(regionPlan);

            // Run OCR pipeline
            ocrSw = System.Diagnostics.Stopwatch.StartNew();
            OcrDetectionResult? ocrResult = null;
            using (var extraction = await _pipeline.ExtractAsync(packet.Surface, packet.MonotonicTimestamp100ns, readSet, ct))
            {
                // surface drained by ExtractAsync (same contract on either branch)
                packet.Dispose();
                if (extraction != null)
                {
                    ocrResult = await _pipeline.RecognizeAsync(extraction, ct, _readGate);
                }
            }
            ocrSw.Stop();
            
            if (ocrResult != null)
            {
                if (options.EnableDebugLogging)
                {
                    _logger.LogTrace(
                        "[OCR Debug] OCR completed with {DetectionCount} detections",
                        ocrResult.RegionResults?.Count ?? 0);

                    // Log detection details for debugging
                    if (ocrResult.RegionResults != null)
                    {
                        foreach (var detection in ocrResult.RegionResults.Take(5))
                        {
                            _logger.LogTrace(
                                "[OCR Debug]   Detection: RegionId={RegionId}, Text='{Text}', Confidence={Confidence:F2}, Tokens={TokenCount}",
                                detection.Value.RegionId,
                                detection.Value.Text,
                                detection.Value.Confidence,
                                detection.Value.Tokens?.Count ?? 0);
                        }

                        if (ocrResult.RegionResults.Count > 5)
                        {
                            _logger.LogTrace(
                                "[OCR Debug]   ... and {Count} more detections",
                                ocrResult.RegionResults.Count - 5);
                        }
                    }
                }

                // DEBUG: Log match_end_area text specifically for game end detection
                if (ocrResult.RegionResults != null &&
                    ocrResult.RegionResults.TryGetValue("match_end_area", out var matchEndDebugResult))
                {
                    _logger.LogInformation(
                        "[MATCH END DEBUG] Region: match_end_area, " +
                        "Raw OCR Text: '{Text}', " +
                        "Confidence: {Confidence:F2}, " +
                        "Tokens: [{Tokens}]",
                        matchEndDebugResult.Text ?? "(null)",
                        matchEndDebugResult.Confidence,
                        matchEndDebugResult.Tokens != null ? string.Join(", ", matchEndDebugResult.Tokens) : "(no tokens)");
                }

                // DEBUG: Log raw text of the phase-exit regions
                if (ocrResult.RegionResults != null && _logger.IsEnabled(LogLevel.Debug))
                {
                    foreach (var regionId in PhaseExitDebugRegions)
                    {
                        if (ocrResult.RegionResults.TryGetValue(regionId, out var regionText)
                            && !string.IsNullOrWhiteSpace(regionText.Text))
                        {
                            _logger.LogDebug(
                                "[PHASE EXIT DEBUG] Region: {RegionId}, Raw OCR Text: '{Text}', Confidence: {Confidence:F2}",
                                regionId, regionText.Text, regionText.Confidence);
                        }
                    }
                }

                _aggregator.AddDetection(packet.MonotonicTimestamp100ns, ocrResult);
                _metrics.RecordOcrOperation(sw.ElapsedMilliseconds, true);
            }

            // One snapshot per frame, outside the OCR conditional: writers must see a fresh
            // frame every loop even when RecognizeAsync returned null.
            var aggregatedResults = _aggregator.GetAggregatedResults();

            // Run match detection if we have an active session
            if (_currentSessionId != null && _currentGameId != null)
            {
                // Minimal spawn payload for wire-level correlation
                var spawnMetadata = new Dictionary<string, string>
                {
                    ["RoiSetId"] = regionPlan.RoiSetId,
                    ["RoiSetCanonicalId"] = regionPlan.CanonicalId,
                    ["CorrelationId"] = packet.CorrelationId.ToString(),
                    ["CapturedAtUtc"] = packet.CapturedAtUtc.ToString("O")
                };

                var eventsPublished = await _inference.DetectAndPublishAsync(
                    _currentSessionId.Value,
                    _currentGameId,
                    aggregatedResults,
                    packet.MonotonicTimestamp100ns,
                    phase,
                    spawnMetadata,
                    ct);

                if (eventsPublished > 0)
                {
                    if (options.EnableDebugLogging)
                    {
                        _logger.LogTrace(
                            "[OCR Debug] Published {EventCount} events from aggregated results",
                            eventsPublished);
                    }

                    // Track events published
                    for (int i = 0; i < eventsPublished; i++)
                    {
                        _metrics.RecordEventPublished();
                    }
                }
                else if (options.EnableDebugLogging)
                {
                    _logger.LogTrace("[OCR Debug] No events published from aggregated results");
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation during shutdown/teardown is not a pipeline error: early return means no
            // RecordOcrOperation.
            return;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Frame processing failed");
            _metrics.RecordOcrOperation(sw.ElapsedMilliseconds, false);
            _metrics.RecordPipelineError(ex);
        }
        finally
        {
            var totalTime = sw.ElapsedMilliseconds;

            // Always log slow frames with detailed timing
            if (totalTime > 500)
            {
                _logger.LogTrace(
                    "Slow frame processing: {Total:F0}ms total (age: {Age:F0}ms, OCR: {Ocr:F0}ms)",
                    totalTime, frameAge, ocrSw?.ElapsedMilliseconds ?? 0);
            }
            else if (options.EnableDebugLogging)
            {
                _logger.LogTrace(
                    "[OCR Debug] Frame processing completed in {ElapsedMs}ms",
                    totalTime);
            }
            var now = DateTimeOffset.UtcNow;
            _lastOcrProcessTime = now;
        }
    }

    /// <summary>
    /// Saves OCR processing debug images with ROI annotations.
    /// </summary>
    private async Task SaveDebugImagesAsync(FramePacket packet, OcrRegionPlan regionPlan,
        GamePhase phase, OcrConsumerOptions options, CancellationToken ct)
    {
        try
        {
            var sessionDir = PrepareDumpDirectory(options, null);

            // Save the original frame as a PNG image with ROI annotations
            var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");

            // Create OcrSnapshot from the frame surface for OpenCvSharp
            using var snapshot = await _surfaceConverter.ConvertAsync(packet.Surface, regionPlan.RoiSetId, regionPlan.Regions, packet.MonotonicTimestamp100ns, ct);
            int width = snapshot.Width;
            int height = snapshot.Height;

            // Convert to OpenCVSharp Mat
            using var bgrMat = ToBgrMat(snapshot);

            // Add ROI rectangles, IDs, and confidence values
            foreach (var region in regionPlan.Regions)
            {
                // Regions are stored normalized and scaled to this snapshot's pixel size, so the
                // overlay follows the converted image rather than the screen size passed at start.
                var (x, y, w, h) = region.ToFramePixels(width, height);
                var rect = new OpenCvSharp.Rect(x, y, w, h);

                // Draw region boundaries in green
                Cv2.Rectangle(bgrMat, rect, new Scalar(0, 255, 0), 2);

                // Add ROI ID text above the rectangle
                var textPos = new OpenCvSharp.Point(x + 5, y + 20);
                Cv2.PutText(bgrMat, region.Id, textPos, HersheyFonts.HersheySimplex, 0.7, new Scalar(0, 255, 0), 2);

                // Add confidence value if available
                if (region.MinConfidence.HasValue)
                {
                    var confidenceText = $"Conf: {region.MinConfidence.Value:F2}";
                    var confidencePos = new OpenCvSharp.Point(x + 5, y + 40);
                    Cv2.PutText(bgrMat, confidenceText, confidencePos, HersheyFonts.HersheySimplex, 0.5, new Scalar(255, 255, 0), 1);
                }
            }

            // Add phase and timestamp information to the image
            var phaseText = $"Phase: {phase} | Time: {timestamp}";
            // OcrFramesPerSecond (10) doubles as the left text margin here, so changing the frame
            // rate also moves this label.
            var phasePos = new OpenCvSharp.Point(OcrFramesPerSecond, 30);
            Cv2.PutText(bgrMat, phaseText, phasePos, HersheyFonts.HersheySimplex, 0.8, new Scalar(255, 255, 255), 2);

            // Add ROI set information
            if (!string.IsNullOrEmpty(regionPlan.RoiSetId))
            {
                var roiSetText = "ROI Set: " + regionPlan.RoiSetId;
                var roiSetPos = new OpenCvSharp.Point(OcrFramesPerSecond, 60);
                Cv2.PutText(bgrMat, roiSetText, roiSetPos, HersheyFonts.HersheySimplex, 0.8, new Scalar(255, 255, 255), 2);
            }

            var imageFile = Path.Combine(sessionDir, $"{timestamp}_{phase}_roi_debug.png");
            Cv2.ImWrite(imageFile, bgrMat);

            _logger.LogTrace(
                "[OCR Debug] Saved debug image with {RegionCount} ROI regions to {FilePath}",
                regionPlan.Regions.Count, imageFile);

            // Also save the ROI metadata as a text file for debugging
            var metadataFile = Path.Combine(sessionDir, $"{timestamp}_{phase}_roi_metadata.txt");
            using (var writer = new StreamWriter(metadataFile))
            {
                await writer.WriteLineAsync($"Timestamp: {timestamp}");
                await writer.WriteLineAsync($"Phase: {phase}");
                await writer.WriteLineAsync($"Game: {_currentGameId}");
                await writer.WriteLineAsync($"RoiSetId: {regionPlan.RoiSetId}");
                await writer.WriteLineAsync($"Image: {imageFile}");
                await writer.WriteLineAsync($"Resolution: {width}x{height}");
                await writer.WriteLineAsync($"Regions: {regionPlan.Regions.Count}");
                await writer.WriteLineAsync();

                foreach (var region in regionPlan.Regions)
                {
                    await writer.WriteLineAsync($"Region: {region.Id}");
                    await writer.WriteLineAsync($"  Normalized: X={region.X:F3}, Y={region.Y:F3}, W={region.Width:F3}, H={region.Height:F3}");
                    var (x, y, wPx, hPx) = region.ToFramePixels(width, height);
                    await writer.WriteLineAsync($"  Pixels: X={x}, Y={y}, W={wPx}, H={hPx}");
                    await writer.WriteLineAsync($"  Priority: {region.Priority}");
                    await writer.WriteLineAsync($"  MinConfidence: {region.MinConfidence ?? 0.75:F2}");
                    await writer.WriteLineAsync();
                }
            }

            _logger.LogTrace("[OCR Debug] Saved ROI metadata to {FilePath}", metadataFile);

        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save debug images: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Saves clean frame for testing purposes.
    /// </summary>
    private async Task SaveCleanFrameAsync(FramePacket packet, OcrRegionPlan regionPlan,
        GamePhase phase, OcrConsumerOptions options, CancellationToken ct)
    {
        try
        {
            var dir = PrepareDumpDirectory(options, "clean");

            using var snapshotSave = await _surfaceConverter.ConvertAsync(packet.Surface, regionPlan.RoiSetId, null, packet.MonotonicTimestamp100ns, ct);
            using var bgrMatSave = ToBgrMat(snapshotSave);

            var savePath = Path.Combine(dir, $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{_currentGameId ?? "unknown"}_{phase}.png");
            Cv2.ImWrite(savePath, bgrMatSave);

        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save clean frame: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Prepares a directory for dumping debug images/frames, enforcing retention.
    /// </summary>
    private string PrepareDumpDirectory(OcrConsumerOptions options, string? subfolder)
    {
        var root = VelveNo.WindowsApp.Core.Shared.AppPaths.Expand(options.DebugImageDirectory)
            ?? VelveNo.WindowsApp.Core.Shared.AppPaths.Combine("DebugImages");
        var dir = Path.Combine(root, _currentSessionId?.ToString() ?? "unknown");

        if (subfolder != null)
        {
            dir = Path.Combine(dir, subfolder);
        }

        Directory.CreateDirectory(dir);

        // Enforce retention policy
        var existingDirs = Directory.GetFiles(dir, "*.png")
            .OrderBy(f => new FileInfo(f).CreationTimeUtc)
            .ToArray();

        // A MaxDebugImages of zero or less makes every call delete all existing images.
        if (existingDirs.Length >= options.MaxDebugImages)
        {
            foreach (var file in existingDirs.Take(existingDirs.Length - options.MaxDebugImages + 1))
            {
                // Deletion failures are ignored so a locked or vanished file never blocks saving
                // the next image.
                try { File.Delete(file); } catch { /* ignore cleanup errors */ }
            }
        }

        return dir;
    }

    /// <summary>
    /// Converts an OcrSnapshot to a BGR 3-channel OpenCvSharp Mat.
    /// </summary>
    private static unsafe Mat ToBgrMat(OcrSnapshot snapshot)
    {
        int width = snapshot.Width;
        int height = snapshot.Height;

        using var bgraMat = new Mat(height, width, MatType.CV_8UC4);

        using (var pin = snapshot.Data.Memory.Pin())
        {
            var dataPtr = new IntPtr(pin.Pointer);
            var destData = bgraMat.Data;
            // Only width*4 bytes per row are copied, because the source row pitch and the Mat step
            // can both exceed the pixel data through padding.
            int rowBytes = width * 4;

            for (int row = 0; row < height; row++)
            {
                Buffer.MemoryCopy(
                    (byte*)dataPtr.ToPointer() + (long)row * snapshot.RowPitch,
                    (byte*)destData.ToPointer() + (long)(row * bgraMat.Step()),
                    rowBytes,
                    rowBytes);
            }
        }

        var bgrMat = new Mat();
        // The intermediate BGRA Mat is disposed on return; only the converted BGR Mat belongs to
        // the caller.
        Cv2.CvtColor(bgraMat, bgrMat, ColorConversionCodes.BGRA2BGR);
        return bgrMat;
    }

    #region Event Subscriptions

    /// <summary>
    /// Handles phase change events for the current session.
    /// Updates the tracked phase, clears stale state and re-times the OCR timer.
    /// </summary>
    private async Task OnPhaseChanged(MatchPhaseChangedEvent evt, CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("[consumer.handler] ENTRY OnPhaseChanged: evt.session={EvtSession} evt.sessionVal={EvtSessionVal} evt.phase={Old}->{New} evt.ver={EvtVer} my.session={CurSession} my.sessionVal={CurSessionVal} my.phase={CurPhase} my.ver={CurVer}",
                evt.SessionId,
                evt.SessionId.Value,
                evt.OldPhase, evt.NewPhase, evt.NewVersion,
                _currentSessionId,
                _currentSessionId?.Value,
                _currentPhase, _phaseVersion);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[consumer.handler] EXCEPTION in entry log!");
            throw;
        }

        // Only process events for our current session
        if (evt.SessionId != _currentSessionId)
        {
            _logger.LogWarning("[consumer.handler] IGNORE: session mismatch evt={Evt} evt.Value={EvtVal} cur={Cur} cur.Value={CurVal} equals={Equals}",
                evt.SessionId, evt.SessionId.Value, _currentSessionId, _currentSessionId?.Value, evt.SessionId == _currentSessionId);
            return;
        }

        // Update local phase from EventBus (most authoritative for gameplay events)
        var old = _currentPhase;
        _currentPhase = evt.NewPhase;
        // The version is written with Volatile so the timer and reader threads see it alongside
        // the new phase for their drift checks.
        Volatile.Write(ref _phaseVersion, evt.NewVersion);
        _lastPhaseChangeTime = DateTimeOffset.UtcNow;
        _logger.LogInformation("[consumer.handler] ATOMIC UPDATE: {Old}->{New} ver={Ver} (authoritative from event) session={Session}",
            old, evt.NewPhase, evt.NewVersion, _currentSessionId);

        _sampler?.UpdatePhase(evt.NewPhase);

        // Clear the latest frame; frames still queued in the pipe carry their capture-time stamp.
        var frame = Interlocked.Exchange(ref _latestFrame, null);
        if (frame != null) { _logger.LogDebug("[phase] Cleared latest frame {Id} on phase change", frame.CorrelationId); frame.Dispose(); }

        // Clear aggregator on phase change to prevent stale context.
        _aggregator?.Clear();

        // New phase, new snapshot value: read the full region set again until the detector confirms.
        _readCadence.Reset();

        // Update timer interval for new phase
        UpdateTimerInterval();

        // Freeze strategy immediately on MatchStarting for time-critical ROI/threshold switch
        // MatchStarting precedes upload and processing, ensuring frozen regions during entire analysis
        if (evt.NewPhase == Host.Ipc.Contracts.GamePhase.MatchStarting &&
            _strategy != null &&
            !_strategy.IsFrozen)
        {
            if (_currentGameId != null && _currentContext != null)
            {
                try
                {
                    var cancellationToken = _sessionCts?.Token ?? CancellationToken.None;
                    await _strategy.FreezeForMatchAsync(_currentGameId, _currentContext, cancellationToken);
                    _logger.LogInformation("[phase] Frozen detection policy on phase change to MatchStarting");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[phase] Failed to freeze detection policy on phase change");
                }
            }
            else
            {
                _logger.LogWarning("[phase] Cannot freeze strategy on MatchStarting: gameId={GameId} context={HasContext}",
                    _currentGameId, _currentContext != null);
            }
        }

        _logger.LogInformation("[phase] {Old}->{New} v{Ver} (latest-frame cleared)",
            old, _currentPhase, evt.NewVersion);

        // Final snapshot for paranoia
        _logger.LogDebug(
            "[phase] final snapshot: phase={Phase} ver={Ver} sampler={SamplerPhase}",
            _currentPhase, evt.NewVersion, _sampler?.CurrentPhase);
    }

    /// <summary>
    /// Handles game switch requests from event inference.
    /// Processes strategy switching when gameplay events indicate a game change.
    /// </summary>
    private async Task OnGameSwitchRequestedAsync(GameSwitchRequested evt, CancellationToken ct)
    {
        // Only process events for our current session
        if (evt.SessionId != _currentSessionId?.ToString())
        {
            _logger.LogDebug("Ignoring game switch for different session: {EventSession} vs {CurrentSession}",
                evt.SessionId, _currentSessionId);
            return;
        }

        _logger.LogInformation(
            "Processing game switch request: {FromGame} -> {ToGame} (trigger: {TriggeringEvent})",
            evt.FromGameId, evt.ToGameId, evt.TriggeringEvent);

        try
        {
            // Pause the timer during switch
            var timerToDispose = SuspendTimer();
            if (timerToDispose != null)
            {
                await timerToDispose.DisposeAsync();
                _logger.LogDebug("Paused OCR timer for game switch");
            }

            // Clear the latest frame; frames still queued in the pipe carry their capture-time stamp.
            var frame = Interlocked.Exchange(ref _latestFrame, null);
            if (frame != null) { _logger.LogDebug("Cleared latest frame on game switch"); frame.Dispose(); }
            _aggregator?.Clear();

            // New policy may track a different element set; force a full read on the first iteration.
            _readCadence.Reset();

            // Execute strategy switch
            if (_strategy != null && _currentContext != null)
            {
                var switchToken = _sessionCts?.Token ?? CancellationToken.None;
                // On failure the game id and component strategies stay as they were, but the
                // aggregator and cadence have already been cleared.
                var switchSucceeded = await _strategy.SwitchGameAsync(evt.ToGameId, _currentContext, switchToken);
                if (switchSucceeded)
                {
                    _currentGameId = evt.ToGameId;
                    _inference?.UpdateStrategy(_strategy);
                    _regionPlanner?.UpdateStrategy(_strategy);
                    _sampler?.UpdateConfiguration((ISamplingConfiguration)_strategy);

                    _logger.LogInformation("Successfully switched to game {NewGameId}", evt.ToGameId);
                }
                else
                {
                    _logger.LogError("Failed to switch to game {NewGameId} - policy not found or error occurred",
                        evt.ToGameId);
                }
            }
            else
            {
                _logger.LogWarning("Cannot execute game switch - strategy or context not available");
            }

            // Resume timer with new interval
            var sampler = _sampler;
            if (sampler != null)
            {
                var newInterval = sampler.CurrentSamplingInterval;
                // After a switch the first tick waits a full interval rather than firing
                // immediately.
                if (ResumeTimer(newInterval, newInterval))
                {
                    _logger.LogInformation("Resumed OCR timer with interval {IntervalMs}ms for new game",
                        newInterval.TotalMilliseconds);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process game switch from {FromGame} to {ToGame}",
                evt.FromGameId, evt.ToGameId);

            // Resume timer even if switch failed
            var sampler = _sampler;
            if (sampler != null)
            {
                var currentInterval = sampler.CurrentSamplingInterval;
                if (ResumeTimer(currentInterval, currentInterval))
                {
                    _logger.LogWarning("Resumed OCR timer after failed game switch");
                }
            }
        }
    }

    /// <summary>
    /// Logs OCR processing performance degradation reported by the sampler.
    /// </summary>
    private void OnSamplingDegradation(SamplingDegradation degradation)
    {
        // Add session ID since sampler doesn't know about it
        var sessionId = _currentSessionId ?? GameSessionId.Empty;
        // The session-stamped copy is built but only the fields of the original are logged; an
        // unbound consumer reports GameSessionId.Empty.
        var degradationWithSession = degradation with { SessionId = sessionId };

        _logger.LogWarning(
            "OCR degraded for session {SessionId}: Target={Target:F1} FPS, Actual={Actual:F1} FPS, Incident={Incident}",
            sessionId, degradation.TargetFps, degradation.ActualFps, degradation.IncidentId);
    }

    /// <summary>
    /// Handles OCR processing options changes (domain-only hot reload).
    /// Applies appsettings.json changes immediately without restart.
    /// </summary>
    private void OnOptionsChanged(OcrConsumerOptions newOptions, string? name)
    {
        try
        {
            // Only the sampler and aggregator take new options live; the pipeline and the frame
            // bus subscription keep the values they were built with.
            _sampler?.UpdateOptions(newOptions);
            _aggregator?.UpdateOptions(newOptions);

            _logger.LogInformation(
                "OCR consumer options reloaded: Retention={RetentionSec}s (MaxParallelism changes require restart)",
                newOptions.DetectionRetentionWindow.TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reload OCR consumer options");
        }
    }

    #endregion

    private static string GetAspectRatio(int width, int height)
    {
        // Worked example: 1920x1080 has gcd 120 and gives "16:9"; 2560x1080 gives "64:27". A
        // height of zero with a nonzero width returns the width as gcd, giving "1:0"; both zero
        // divides by zero.
        var gcd = Gcd(width, height);
        return $"{width / gcd}:{height / gcd}";
    }

    private static int Gcd(int a, int b)
    {
        while (b != 0)
        {
            var temp = b;
            b = a % b;
            a = temp;
        }
        return a;
    }

    private static string GetDisplayProfile(int verticalResolution)
    {
        // Worked example: 1080 maps to "standard", 1200 to "qhd", 2160 to "4k", and 2880 to
        // "ultra".
        return verticalResolution switch
        {
            <= 1080 => "standard",
            <= 1440 => "qhd",
            <= 2160 => "4k",
            _ => "ultra"
        };
    }

    /// <summary>
    /// Regions whose raw OCR text is logged at debug level to diagnose phase exits.
    /// </summary>
    private static readonly string[] PhaseExitDebugRegions = { "match_end_area_2", "lobby_menu_probe", "lobby_type", "top_status_bar" };

    public void Dispose()
    {
        // The exchange makes Dispose run once even under concurrent calls.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // stopAsync path, wait for completion
        StopAsync().GetAwaiter().GetResult();

        // Dispose parallelism control
        _processingSemaphore?.Dispose();
        // The semaphores go last, after the stop; a tick still running may later hit the disposed
        // processing semaphore, which its release path absorbs.
        _lifecycleLock.Dispose();
    }
}
