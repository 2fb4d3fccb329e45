/*
 * Reads text from rectangular regions of a captured frame using pools of ONNX OCR engines that are
 * built lazily on the first read. DetectAsync first waits out any error backoff and initializes
 * the adapter. It then chooses the standard or rotation-enabled pool, checks out one engine with a
 * wait that depends on read priority, and hands it to DetectInternalAsync. DetectInternalAsync
 * either reads a single pre-cropped image or resizes the full frame and crops each region from it.
 * Each region's text is filtered by confidence and by PostFilterText. Errors feed a shared
 * exponential backoff kept under _metricsLock. Dispose marks the adapter disposed under
 * _lifecycleLock and closes both pools within one shared time budget.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using OpenCvSharp;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Onnx;
using VelveNo.WindowsApp.Core.Shared;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Implements IOcrDetectionPort. One instance is shared by concurrent DetectAsync calls, so every
/// mutable field below is guarded by a lock, written through a volatile field, or held in a
/// concurrent collection.
/// </summary>
public sealed class PaddleOcrAdapter : IOcrDetectionPort, IDisposable
{
    private readonly ILogger<PaddleOcrAdapter> _logger;
    private readonly PaddleOcrOptions _options;
    /// <summary>
    /// When true, initialization builds the rotation-enabled engines up front. Otherwise
    /// EnsureRotationEnginesAsync builds them the first time a request contains a region that
    /// allows rotation.
    /// </summary>
    private readonly bool _enableRotationSupport;
    /// <summary>
    /// Serializes both the standard initialization and the lazy rotation build, so engine sets are
    /// never created concurrently. It is async so that a waiting caller can cancel.
    /// </summary>
    private readonly SemaphoreSlim _initializationSemaphore = new(1, 1);
    private readonly object _componentVerificationLock = new();
    /// <summary>
    /// Set once under _componentVerificationLock after a successful verification. Later calls
    /// return it without locking.
    /// </summary>
    private string? _verifiedComponentDirectory;
    /// <summary>
    /// Holds every standard engine. The pool built from engineList holds the same instances; this
    /// list is used for counts.
    /// </summary>
    private readonly List<OnnxOcrEngine> _engines = [];
    private OcrEnginePool<OnnxOcrEngine>? _enginePool;

    private readonly List<OnnxOcrEngine> _rotationEngines = [];
    /// <summary>
    /// Volatile so the unlocked fast path in EnsureRotationEnginesAsync sees a pool that was
    /// published under _lifecycleLock.
    /// </summary>
    private volatile OcrEnginePool<OnnxOcrEngine>? _rotationEnginePool;
    /// <summary>
    /// Set after a lazy rotation build fails for a reason other than the caller's cancellation.
    /// Once set it is never cleared, so later rotation requests use the standard pool without
    /// retrying the build.
    /// </summary>
    private volatile bool _rotationBuildFailed;

    private readonly object _metricsLock = new();
    /// <summary>
    /// Orders the publishing of engines and pools against Dispose setting _disposed. Engines are
    /// therefore either published before disposal or disposed by the builder itself.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Used as a concurrent set of the ids of regions whose read was dropped because every engine
    /// was busy; the byte value is unused. A later read that contains any of these ids waits as
    /// long as a priority read, and it clears them once it gets an engine.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _skippedRegions = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds, per engine, the reads that timed out and still run on it.
    /// </summary>
    private readonly ConcurrentDictionary<OnnxOcrEngine, Task> _timedOutReads = new();
    private readonly OcrPerformanceSummary? _summary;
    private readonly Stopwatch _uptimeStopwatch = Stopwatch.StartNew();
    /// <summary>
    /// Volatile for the double-checked test at the top of EnsureInitializedAsync.
    /// </summary>
    private volatile bool _initialized;
    private volatile bool _disposed;
    /// <summary>
    /// These counters change only under _metricsLock. DetectInternalAsync also reads _totalErrors
    /// with Interlocked.Read to tell whether an error was counted during its run.
    /// </summary>
    private long _totalDetections;
    private long _totalErrors;
    private long _consecutiveErrors;
    /// <summary>
    /// Written under _metricsLock and read without it at the start of DetectAsync. A zero
    /// _currentBackoff disables the wait no matter what _nextRetryTime holds.
    /// </summary>
    private TimeSpan _currentBackoff = TimeSpan.Zero;
    private DateTimeOffset _nextRetryTime = DateTimeOffset.MinValue;
    private double _totalProcessingMs;
    private double _maxProcessingMs;
    /// <summary>
    /// Caps the backoff exponent. At this value the multiplier is 2^9 before MaxBackoffMs clamps
    /// it.
    /// </summary>
    private const int MaxConsecutiveErrorsForBackoff = 10;

    /// <summary>
    /// Creates no engines and checks no files. It only stores settings and logs, so construction is
    /// cheap and every failure shows up on the first read.
    /// </summary>
    public PaddleOcrAdapter(
        ILogger<PaddleOcrAdapter> logger,
        PaddleOcrOptions? options = null,
        bool enableRotationSupport = false,
        OcrPerformanceSummary? summary = null)
    {
        _logger = logger;
        _options = options ?? PaddleOcrOptions.Default;
        _enableRotationSupport = enableRotationSupport;
        _summary = summary;

        _logger.LogInformation("PaddleOCR registered as a pinned local component; model {Model} will initialize on first use", Model?.Name);
        if (_options.EnableCpuMemArena)
        {
            _logger.LogInformation(
                "[ocr] ONNX Runtime CPU memory arena is on for the OCR sessions " +
                "(MatchDetection:PaddleOcr:EnableCpuMemArena): about 600 MB more private memory once every region has been read");
        }
    }

    internal bool IsInitialized => _initialized;

    /// <summary>
    /// When set, it is awaited after an engine is checked out and before the read runs. Anything it
    /// does therefore happens while the engine is held.
    /// </summary>
    internal Func<Task>? EngineCheckedOutHook { get; set; }

    internal OcrEnginePool<OnnxOcrEngine>? StandardPool => _enginePool;

    internal int RotationEngineCount => _rotationEngines.Count;

    /// <summary>
    /// Runs the component check eagerly without building engines. A verification failure propagates
    /// to the caller.
    /// </summary>
    internal void VerifyComponent()
    {
        GetVerifiedComponentDirectory();
    }

    /// <summary>
    /// Double-checked: the unlocked read returns the cached directory, and the lock makes
    /// concurrent first callers run Verify only once. If Verify throws, nothing is cached and the
    /// next call verifies again.
    /// </summary>
    private string GetVerifiedComponentDirectory()
    {
        if (_verifiedComponentDirectory is not null)
            return _verifiedComponentDirectory;

        lock (_componentVerificationLock)
        {
            _verifiedComponentDirectory ??= PinnedOnnxOcrModelComponent.Verify(AppContext.BaseDirectory);
            return _verifiedComponentDirectory;
        }
    }

    /// <summary>
    /// Builds and publishes the standard engines, plus the rotation engines when rotation support
    /// is on. Any exception, including cancellation or disposal, disposes every engine built in
    /// this attempt and publishes nothing, so the next call starts again from scratch.
    /// </summary>
    private async Task EnsureInitializedAsync(CancellationToken ct)
    {

        if (_initialized)
            return;

        await _initializationSemaphore.WaitAsync(ct);
        try
        {
            // Dispose may have run while this caller waited on the semaphore.
            ObjectDisposedException.ThrowIf(_disposed, this);

            // A caller that queued behind the successful initializer finds the flag set here and
            // returns without building a second set.
            if (_initialized)
                return;

            _logger.LogInformation("Verifying and preparing pinned PaddleOCR model {Model}", Model?.Name);
            ct.ThrowIfCancellationRequested();

            var componentDirectory = GetVerifiedComponentDirectory();

            var engineList = new List<OnnxOcrEngine>();
            var rotationEngineList = new List<OnnxOcrEngine>();
            try
            {
                // Each engine gets its own model instance from the verified directory. With
                // MaxConcurrency 4 and rotation support on, this builds 8 engines in all.
                for (int i = 0; i < _options.MaxConcurrency; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var model = PinnedOnnxOcrModelComponent.Create(componentDirectory);
                    var engine = CreateEngine(model, allowRotation: false);
                    engineList.Add(engine);
                }

                WarmUpEngines(engineList, "standard");

                if (_enableRotationSupport)
                {
                    for (int i = 0; i < _options.MaxConcurrency; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var model = PinnedOnnxOcrModelComponent.Create(componentDirectory);
                        var rotEngine = CreateEngine(model, allowRotation: true);
                        rotationEngineList.Add(rotEngine);
                    }
                    WarmUpEngines(rotationEngineList, "rotation-enabled");
                }

                // Publishing happens under _lifecycleLock so it cannot interleave with Dispose.
                // _initialized is set last, so a caller that sees it true also finds _enginePool
                // assigned.
                lock (_lifecycleLock)
                {
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    _engines.AddRange(engineList);
                    _rotationEngines.AddRange(rotationEngineList);
                    _enginePool = new OcrEnginePool<OnnxOcrEngine>(engineList);
                    _rotationEnginePool = rotationEngineList.Count > 0 ? new OcrEnginePool<OnnxOcrEngine>(rotationEngineList) : null;
                    _initialized = true;
                }

                _logger.LogInformation(
                    "Pinned PaddleOCR component ready with {EngineCount} standard and {RotationEngineCount} rotation engines",
                    _engines.Count, _rotationEngines.Count);
            }
            catch
            {
                // Engines that were never published would otherwise be left undisposed, because
                // neither a pool nor Dispose knows about them.
                foreach (var e in engineList) e.Dispose();
                foreach (var e in rotationEngineList) e.Dispose();
                throw;
            }
        }
        finally
        {
            // Released in finally so that a failed or cancelled initialization does not block
            // every later caller.
            _initializationSemaphore.Release();
        }
    }

    /// <summary>
    /// Returns the rotation pool, or null, which the caller reads as "use the standard pool". It
    /// follows the same double-checked pattern as initialization and shares its semaphore.
    /// Cancellation by the caller's own token is rethrown without marking the build as failed, so a
    /// later call can try again.
    /// </summary>
    private async Task<OcrEnginePool<OnnxOcrEngine>?> EnsureRotationEnginesAsync(CancellationToken ct)
    {
        var pending = _rotationEnginePool;
        if (pending is not null)
            return pending;
        // After one failed build, rotation requests return quickly without waiting on the
        // semaphore.
        if (_rotationBuildFailed)
            return null;

        await _initializationSemaphore.WaitAsync(ct);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var rechecked = _rotationEnginePool;
            if (rechecked is not null)
                return rechecked;
            if (_rotationBuildFailed)
                return null;

            var rotationEngineList = new List<OnnxOcrEngine>();
            try
            {
                var componentDirectory = GetVerifiedComponentDirectory();
                for (int i = 0; i < _options.MaxConcurrency; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var model = PinnedOnnxOcrModelComponent.Create(componentDirectory);
                    var rotEngine = CreateEngine(model, allowRotation: true);
                    rotationEngineList.Add(rotEngine);
                }
                WarmUpEngines(rotationEngineList, "rotation-enabled");
            }
            catch (Exception ex)
            {
                // Engines are disposed before deciding between rethrowing and falling back, so
                // neither path leaves them undisposed.
                foreach (var engine in rotationEngineList)
                    engine.Dispose();
                // An OperationCanceledException whose token was not the caller's counts as a build
                // failure, like any other exception.
                if (ex is OperationCanceledException && ct.IsCancellationRequested)
                    throw;
                _rotationBuildFailed = true;
                _logger.LogWarning(ex, "Rotation-enabled PaddleOCR engines could not be built; regions that allow rotated text use the standard engines");
                return null;
            }

            OcrEnginePool<OnnxOcrEngine> pool;
            lock (_lifecycleLock)
            {
                // If Dispose ran during the build, it could not have seen these engines, so they
                // are disposed here. The ObjectDisposedException is mapped to the shutting-down
                // result by DetectAsync.
                if (_disposed)
                {
                    foreach (var engine in rotationEngineList)
                        engine.Dispose();
                    throw new ObjectDisposedException(nameof(PaddleOcrAdapter));
                }
                _rotationEngines.AddRange(rotationEngineList);
                pool = new OcrEnginePool<OnnxOcrEngine>(rotationEngineList);
                _rotationEnginePool = pool;
            }
            _logger.LogInformation("A detection region allows rotated text: built {EngineCount} rotation-enabled PaddleOCR engines", rotationEngineList.Count);
            return pool;
        }
        finally
        {
            _initializationSemaphore.Release();
        }
    }

    /// <summary>
    /// Each engine owns the model passed in. AllowRotateDetection is fixed at creation, which is
    /// why rotation reads need a separate pool of engines.
    /// </summary>
    private OnnxOcrEngine CreateEngine(OnnxOcrModel model, bool allowRotation)
    {
        // IntraThreads=1 keeps ONNX Runtime itself single-threaded inside the
        // kernels; concurrency comes from the engine pool.
        return new OnnxOcrEngine(model, intraOpThreads: 1, enableCpuMemArena: _options.EnableCpuMemArena)
        {
            AllowRotateDetection = allowRotation
        };
    }

    /// <summary>
    /// Runs each engine's recognizer once on a synthetic image before the engine is published. A
    /// failure is logged and does not keep that engine out of the pool. Only the recognizer runs
    /// here, not the detection stage.
    /// </summary>
    private void WarmUpEngines(IReadOnlyList<OnnxOcrEngine> engines, string poolName)
    {

        try
        {
            var warmupSw = Stopwatch.StartNew();

            // The image is 256 wide, 32 tall, three-channel and white, with a black 236x22 outline
            // of thickness 2 drawn at (10,5).
            using var testMat = new Mat(32, 256, MatType.CV_8UC3, new Scalar(255, 255, 255));
            Cv2.Rectangle(testMat, new Rect(10, 5, 236, 22), new Scalar(0, 0, 0), 2);

            for (int i = 0; i < engines.Count; i++)
            {
                try
                {

                    engines[i].Recognizer.Run(testMat);

                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "{PoolName} PaddleOCR engine {EngineIndex} warmup failed", poolName, i);
                }
            }

            _logger.LogInformation("{PoolName} PaddleOCR warmup completed for {EngineCount} engines in {TotalMs}ms",
                poolName, engines.Count, warmupSw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{PoolName} PaddleOCR warmup failed; continuing", poolName);
        }
    }

    public string EngineId => "paddleocr";
    public string EngineVersion => "PP-OCRv5-en (ONNX Runtime CPU)";
    public (string Name, string Version)? Model => ("VelveNo.PP-OCRv5-English-ONNX-v1", "5F4C4141AFAED07139764C9EC4F0202D8E609175F103D72D58829830EC7F6A70");

    /// <summary>
    /// Turns every non-cancellation failure into an OcrDetectionResult that carries error info.
    /// Cancellation of ct propagates as an exception from the backoff delay, from initialization,
    /// from engine acquisition or from the read itself.
    /// </summary>
    public async Task<OcrDetectionResult> DetectAsync(OcrSnapshot snapshot, IReadOnlyList<OcrRegion> regions, CancellationToken ct = default)
    {
        // Declared here so the conditional below can assign it and then compare it with the
        // selected pool.
        OcrEnginePool<OnnxOcrEngine>? rotationPool = null;
        if (_disposed)
            return ShuttingDownResult(snapshot);

        // The two fields are read once into locals so that the test and the wait use the same
        // pair. Backoff delays a call but does not reject it. For example, a backoff applied 150
        // ms ago that ends 400 ms after it started makes this call wait about 250 ms.
        var currentBackoff = _currentBackoff;
        var nextRetryTime = _nextRetryTime;
        if (currentBackoff > TimeSpan.Zero && DateTimeOffset.UtcNow < nextRetryTime)
        {
            var waitTime = nextRetryTime - DateTimeOffset.UtcNow;
            var waitMs = waitTime.TotalMilliseconds;
            // Time passes between the comparison and the subtraction, so the remaining wait is
            // checked again before delaying.
            if (waitMs > 0)
            {
                _logger.LogDebug("OCR in backoff, waiting {WaitMs:F0}ms", waitMs);
                await Task.Delay(TimeSpan.FromMilliseconds(waitMs), ct);
            }
        }

        try
        {
            // Catch order: cancellation of ct is rethrown; disposal becomes the shutting-down
            // result; any other failure is counted as an error, starts backoff, and returns "OCR
            // component unavailable".
            await EnsureInitializedAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (ObjectDisposedException) when (_disposed)
        {
            return ShuttingDownResult(snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Pinned PaddleOCR component could not be verified or initialized");
            UpdateMetricsError();
            ApplyBackoff();
            return new OcrDetectionResult(
                new Dictionary<string, OcrRegionResult>(),
                snapshot.Timestamp100ns,
                TimeSpan.Zero,
                "OCR component unavailable",
                new OcrErrorInfo(OcrErrorType.PreprocessingFailed, null, "OCR component is unavailable", "The bundled model failed integrity verification or initialization"));
        }

        // AllowRotation is nullable, so only an explicit true counts. A single such region sends
        // the whole batch to the rotation pool.
        bool requiresRotationEngines = regions.Any(static r => r.AllowRotation == true);
        OcrEnginePool<OnnxOcrEngine>? selectedPool;
        try
        {
            // The rotation pool is used only when it is needed and could be obtained; otherwise
            // the standard pool is used. If rotation is not required, rotationPool stays null and
            // the trace below does not fire.
            selectedPool = requiresRotationEngines
                && (rotationPool = await EnsureRotationEnginesAsync(ct)) is not null
                ? rotationPool
                : _enginePool!;
            if (ReferenceEquals(selectedPool, rotationPool))
                _logger.LogTrace("Using rotation-enabled engine pool for {RegionCount} regions", regions.Count);
        }
        catch (ObjectDisposedException) when (_disposed)
        {
            return ShuttingDownResult(snapshot);
        }

        // Example: a deferrable read of region A that is dropped as busy adds A to
        // _skippedRegions. The next deferrable read that contains A is promoted and waits
        // PriorityReadEngineWait instead of OtherReadEngineWait.
        bool priority = OcrReadPriority.IsPriority(regions);
        bool promoted = !priority && regions.Any(r => _skippedRegions.ContainsKey(r.Id));
        bool waitLong = priority || promoted;
        var acquisition = await selectedPool.AcquireAsync(
            waitLong,
            waitLong ? _options.PriorityReadEngineWait : _options.OtherReadEngineWait,
            ct);

        // The pool reports Closed once Dispose has closed it.
        if (acquisition.Status == OcrEngineAcquireStatus.Closed)
            return ShuttingDownResult(snapshot);

        var waitedFor = acquisition.Waited;
        var waitedMs = (long)waitedFor.TotalMilliseconds;
        // A busy drop records every region of the request as skipped, so the next read of them is
        // promoted. It does not count an error or apply backoff. The error names a region only
        // when exactly one was requested.
        if (acquisition.Status == OcrEngineAcquireStatus.Busy)
        {
            var label = RegionLabel(regions);
            foreach (var region in regions)
                _skippedRegions[region.Id] = 0;
            _summary?.RecordDrop(label, priority);
            _logger.LogDebug(
                "OCR engines busy: skipped the {ReadKind} read of {RegionId} after waiting {WaitMs} ms with {QueuedAhead} reads queued ahead of it ({EngineCount} engines)",
                priority ? "priority" : promoted ? "deferrable (promoted)" : "deferrable",
                label, waitedMs, acquisition.QueuedAhead, selectedPool.Count);
            return new OcrDetectionResult(
                new Dictionary<string, OcrRegionResult>(),
                snapshot.Timestamp100ns,
                TimeSpan.Zero,
                "OCR engines busy",
                new OcrErrorInfo(
                    OcrErrorType.Timeout,
                    regions.Count == 1 ? regions[0].Id : null,
                    "Every OCR engine stayed busy",
                    $"Skipped after {waitedMs} ms with {acquisition.QueuedAhead} reads queued ahead ({(priority ? "priority" : "deferrable")} read)"));
        }

        // Any status other than Closed or Busy is taken to carry an engine.
        var engine = acquisition.Engine!;
        try
        {

            // Promotion is cleared only after an engine is obtained. A promoted read that is
            // itself dropped puts its regions back in the set through the busy branch.
            if (promoted)
            {
                foreach (var region in regions)
                    _skippedRegions.TryRemove(region.Id, out _);
            }

            _summary?.RecordEngineWait(waitedMs);
            // Only waits longer than one second are logged, to keep debug output small.
            if (waitedMs > 1000)
            {
                _logger.LogDebug("Waited {WaitMs} ms for a free OCR engine ({QueuedAhead} reads queued ahead, {EngineCount} engines)",
                    waitedMs, acquisition.QueuedAhead, selectedPool.Count);
            }

            {
                // The hook is read once into a local so that a concurrent assignment cannot change
                // it between the null check and the call.
                var hook = EngineCheckedOutHook;
                if (hook is not null) await hook().ConfigureAwait(false);
            }
            // Awaited inside the try, so the finally returns the engine only after the read has
            // finished or failed.
            return await DetectInternalAsync(engine, snapshot, regions, ct);
        }
        finally
        {
            // The engine goes back to the same pool it came from. Getting this wrong would move
            // engines between the standard and rotation pools. An engine with a timed-out read
            // still running goes back when that read ends, so it is not freed while in use.
            if (_timedOutReads.TryRemove(engine, out var stillReading))
                _ = stillReading.ContinueWith(_ => selectedPool.Return(engine), TaskScheduler.Default);
            else
                selectedPool.Return(engine);
        }
    }

    /// <summary>
    /// Gives the single region's id, or a count such as "3 regions".
    /// </summary>
    private static string RegionLabel(IReadOnlyList<OcrRegion> regions) =>
        regions.Count == 1 ? regions[0].Id : $"{regions.Count} regions";

    /// <summary>
    /// Shared result for every disposal or closed-pool path. It leaves the metrics and the backoff
    /// unchanged.
    /// </summary>
    private static OcrDetectionResult ShuttingDownResult(OcrSnapshot snapshot) =>
        new(
            new Dictionary<string, OcrRegionResult>(),
            snapshot.Timestamp100ns,
            TimeSpan.Zero,
            "OCR is shutting down",
            new OcrErrorInfo(OcrErrorType.PreprocessingFailed, null, "OCR is shutting down", "The OCR engines are being released"));

    /// <summary>
    /// Chooses the pre-cropped or the full-frame path. A failure in one region is caught and listed
    /// in errors, and the other regions continue. Only failures outside the per-region handling,
    /// such as building or resizing the frame Mat, reach the outer catch, which counts an error,
    /// applies backoff and returns any results collected so far. Cancellation is rethrown without
    /// touching the metrics.
    /// </summary>
    private async Task<OcrDetectionResult> DetectInternalAsync(OnnxOcrEngine engine, OcrSnapshot snapshot, IReadOnlyList<OcrRegion> regions, CancellationToken ct)
    {
        var totalSw = Stopwatch.StartNew();
        // _totalErrors is shared, so an error counted by another concurrent read also stops this
        // run from recording a success.
        var errorsBefore = Interlocked.Read(ref _totalErrors);
        var regionResults = new Dictionary<string, OcrRegionResult>();
        var errors = new List<string>();
        var timingMetrics = new Dictionary<string, double>();

        try
        {

            // Both conditions are required: a GPU-cropped snapshot that is requested for two
            // regions still takes the full-frame path.
            bool isPreCropped = snapshot.SourceInfo.GpuCropped && regions.Count == 1;

            _logger.LogTrace("OCR path selection: GpuCropped={GpuCropped}, RegionCount={RegionCount}, IsPreCropped={IsPreCropped}",
                snapshot.SourceInfo.GpuCropped, regions.Count, isPreCropped);

            if (isPreCropped)
            {

                var region = regions[0];
                ct.ThrowIfCancellationRequested();

                try
                {
                    var matSw = Stopwatch.StartNew();
                    // The whole snapshot is the region image here; no crop is taken from it.
                    using var mat = CreateMatFromSnapshot(snapshot);
                    timingMetrics["mat_creation_ms"] = matSw.ElapsedMilliseconds;

                    if (_options.EnableDebugSave && _options.SaveRawImages)
                    {
                        await SaveDebugImageAsync(mat, $"{region.Id}_01_RAW", snapshot.Timestamp100ns);
                    }

                    var preprocSw = Stopwatch.StartNew();
                    using var preprocessed = PreprocessRegion(mat, region);
                    timingMetrics["preprocessing_ms"] = preprocSw.ElapsedMilliseconds;

                    // The profile is computed only to name the debug file.
                    var profile = region.Preproc ?? ProfileFromHint(region.OcrHint);
                    if (_options.EnableDebugSave)
                    {
                        await SaveDebugImageAsync(preprocessed, $"{region.Id}_02_PROCESSED_{profile?.ToString() ?? "none"}", snapshot.Timestamp100ns);
                    }

                    var ocrSw = Stopwatch.StartNew();
                    // The engine runs inline in this call, so this read holds the engine until the
                    // engine returns.
                    var regionResult = await ProcessPrecroppedRegionAsync(engine, preprocessed, region, snapshot.Timestamp100ns, ct);
                    timingMetrics["ocr_engine_ms"] = ocrSw.ElapsedMilliseconds;

                    // Null means the image was too small or no text survived filtering; the region
                    // is then left out of the results.
                    if (regionResult != null)
                    {
                        regionResults[region.Id] = regionResult;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to process pre-cropped region {RegionId}", region.Id);
                    errors.Add($"Region {region.Id}: {ex.Message}");
                }
            }
            else
            {

                // Full-frame path: the frame is converted once, resized to TargetHeight, and each
                // region is cropped from that one resized image.
                var matSw = Stopwatch.StartNew();
                using var rawMat = CreateMatFromSnapshot(snapshot);
                timingMetrics["mat_creation_ms"] = matSw.ElapsedMilliseconds;

                var resizeSw = Stopwatch.StartNew();
                using var resizedMat = ResizeForOcr(rawMat);
                timingMetrics["resize_ms"] = resizeSw.ElapsedMilliseconds;

                if (_options.EnableDebugSave)
                {
                    await SaveDebugImageAsync(resizedMat, "00_FULL_FRAME", snapshot.Timestamp100ns);
                }

                var ocrSw = Stopwatch.StartNew();

                // Regions are read one after another on the single engine this call holds.
                foreach (var region in regions)
                {
                    ct.ThrowIfCancellationRequested();

                    try
                    {
                        var regionResult = await ProcessRegionAsync(engine, resizedMat, region, snapshot.Timestamp100ns, ct);
                        if (regionResult != null)
                        {
                            regionResults[region.Id] = regionResult;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to process region {RegionId} ({X},{Y},{W}x{H})",
                            region.Id, region.X, region.Y, region.Width, region.Height);
                        errors.Add($"Region {region.Id}: {ex.Message}");
                    }
                }

                timingMetrics["ocr_regions_ms"] = ocrSw.ElapsedMilliseconds;
            }

            // A run where every region failed still counts as a success here and clears backoff,
            // unless an error was counted while it ran, as a region timeout does when it starts
            // backoff.
            if (Interlocked.Read(ref _totalErrors) == errorsBefore)
                UpdateMetricsSuccess(totalSw.ElapsedMilliseconds);

            // Recorded after the success update, so it also covers the metrics bookkeeping.
            timingMetrics["total_ms"] = totalSw.ElapsedMilliseconds;
            var timingStr = string.Join(", ", timingMetrics.Select(kv => $"{kv.Key}:{kv.Value:F1}"));
            // Priority is computed again from the regions, with the same rule DetectAsync used.
            _summary?.RecordRegionRead(RegionLabel(regions), OcrReadPriority.IsPriority(regions), totalSw.ElapsedMilliseconds);
            if (totalSw.ElapsedMilliseconds > 250)
            {
                _logger.LogDebug("OCR adapter slow: {ElapsedMs}ms (target: 50ms). Breakdown: {Breakdown}",
                    totalSw.ElapsedMilliseconds, timingStr);
            }

            // Example: with three regions where one throws and two return text, the details read
            // "Partial success: 1 regions failed" and no error info is attached.
            string detailsStr = errors.Count > 0
                ? $"Partial success: {errors.Count} regions failed. Timing: {timingStr}"
                : $"Timing: {timingStr}";

            // Error info is attached only when there were errors and no region produced a result
            // at all.
            OcrErrorInfo? partialError = errors.Count > 0 && regionResults.Count == 0
                ? new OcrErrorInfo(
                    OcrErrorType.PartialResult,
                    null,
                    string.Join("; ", errors),
                    null)
                : null;

            // Every timing value is formatted with one decimal place. The path and the region
            // counts are added alongside them as plain strings.
            var timingStringDict = new Dictionary<string, string>();
            foreach (var kvp in timingMetrics)
            {
                timingStringDict[kvp.Key] = kvp.Value.ToString("F1");
            }
            timingStringDict["processing_path"] = isPreCropped ? "gpu_precropped" : "legacy_full_image";
            timingStringDict["regions_processed"] = regionResults.Count.ToString();
            timingStringDict["regions_requested"] = regions.Count.ToString();

            return new OcrDetectionResult(
                regionResults,
                snapshot.Timestamp100ns,
                totalSw.Elapsed,
                detailsStr,
                partialError,
                timingStringDict);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without counting an error or applying backoff.
            _logger.LogDebug("OCR detection cancelled");
            throw;
        }
        catch (Exception ex)
        {
            // The error is counted before backoff is applied, because ApplyBackoff derives its
            // length from the consecutive-error count.
            UpdateMetricsError();
            _logger.LogError(ex, "OCR detection failed after {ElapsedMs}ms", totalSw.ElapsedMilliseconds);

            ApplyBackoff();

            return new OcrDetectionResult(
                regionResults,
                snapshot.Timestamp100ns,
                totalSw.Elapsed,
                $"OCR failed: {ex.Message}",
                new OcrErrorInfo(OcrErrorType.PreprocessingFailed, null, ex.Message, null));
        }
    }

    /// <summary>
    /// Wraps the pinned snapshot bytes with RowPitch as the row step, then clones them. Clone
    /// copies the pixels, so the returned Mat no longer points into the span once the fixed block
    /// ends. BGRA8 and RGBA8 map to the same 4-channel type and no channels are reordered here. An
    /// unsupported format throws NotSupportedException, which the caller's try handles.
    /// </summary>
    private unsafe Mat CreateMatFromSnapshot(OcrSnapshot snapshot)
    {

        var span = snapshot.Data.Memory.Span;
        var type = snapshot.Format switch
        {
            Domain.Ports.PixelFormat.BGRA8 => MatType.CV_8UC4,
            Domain.Ports.PixelFormat.RGBA8 => MatType.CV_8UC4,
            Domain.Ports.PixelFormat.BGR8 => MatType.CV_8UC3,
            Domain.Ports.PixelFormat.Gray8 => MatType.CV_8UC1,
            _ => throw new NotSupportedException($"Unsupported pixel format: {snapshot.Format}")
        };

        fixed (byte* ptr = &span.GetPinnableReference())
        {
            return Mat.FromPixelData(
                snapshot.Height,
                snapshot.Width,
                type,
                (IntPtr)ptr,
                step: snapshot.RowPitch).Clone();
        }
    }

    /// <summary>
    /// Scales the frame to TargetHeight while keeping its aspect ratio, enlarging or shrinking as
    /// needed. Example: a 1000x500 frame with TargetHeight 300 has a ratio of 2.0 and becomes
    /// 600x300. Max(1, …) keeps the width at least 1 for very tall, narrow frames.
    /// </summary>
    private Mat ResizeForOcr(Mat input)
    {
        int targetHeight = _options.TargetHeight;
        double scale = (double)input.Width / input.Height;
        int targetWidth = Math.Max(1, (int)(scale * targetHeight));

        var resized = new Mat();
        Cv2.Resize(input, resized, new Size(targetWidth, targetHeight),

            interpolation: InterpolationFlags.Linear);

        // 4-channel and gray inputs are turned into 3-channel images. Any other type is returned
        // as resized.
        if (resized.Type() == MatType.CV_8UC4)
        {
            var converted = new Mat();
            Cv2.CvtColor(resized, converted, ColorConversionCodes.BGRA2BGR);
            resized.Dispose();
            return converted;
        }
        else if (resized.Type() == MatType.CV_8UC1)
        {

            var rgb = new Mat();
            Cv2.CvtColor(resized, rgb, ColorConversionCodes.GRAY2RGB);
            resized.Dispose();
            return rgb;
        }

        return resized;
    }

    /// <summary>
    /// Returns null for an empty image or one under 10 px on either side. A multiline region runs
    /// detection plus recognition, keeping only the tallest line when asked. Any other region runs
    /// the recognizer alone on the whole image as one line. A failure whose message contains
    /// "PaddlePredictor" is treated as no text; other exceptions go to the caller's per-region
    /// catch.
    /// </summary>
    private async Task<OcrRegionResult?> ProcessPrecroppedRegionAsync(
        OnnxOcrEngine engine,
        Mat preprocessedMat,
        OcrRegion region,
        long timestamp100ns,
        CancellationToken ct)
    {

        OnnxOcrResult? result = null;

        if (preprocessedMat.Empty())
        {
            _logger.LogTrace("Skipping empty Mat for region {RegionId}", region.Id);
            return null;
        }
        if (preprocessedMat.Width < 10 || preprocessedMat.Height < 10)
        {
            _logger.LogTrace("Skipping tiny Mat ({Width}x{Height}) for region {RegionId}", preprocessedMat.Width, preprocessedMat.Height, region.Id);
            return null;
        }

        // This is the same Mat, not a copy.
        var continuousMat = preprocessedMat;
        int ocrExceptionType = 0;

        try
        {
            // Only an explicit true selects the full pipeline.
            if (region.Multiline == true)
            {

                _logger.LogDebug("Using full OCR pipeline for multi-line region {RegionId}", region.Id);

                var detImageSw = Stopwatch.StartNew();

                // KeepsBox applies the same blank, confidence and post-filter checks during
                // tallest-line selection that the loop below applies afterwards.
                result = region.TallestLine
                    ? engine.RunTallestLine(continuousMat, box => KeepsBox(box, region))
                    : engine.Run(continuousMat);

                detImageSw.Stop();
                _logger.LogDebug("Full pipeline OCR for {RegionId} took {ElapsedMs}ms", region.Id, detImageSw.ElapsedMilliseconds);
            }
            else
            {

                // The recognizer's single line is wrapped as one result region with a default
                // rectangle, so the code below handles both modes the same way.
                var recResult = engine.Recognizer.Run(continuousMat);

                if (!string.IsNullOrWhiteSpace(recResult.Text))
                {
                    result = new OnnxOcrResult(
                        [new OnnxOcrResultRegion { Text = recResult.Text, Score = recResult.Score }]
                    );
                }
                else
                {

                    result = null;
                }
            }
        }
        catch (Exception ex) when (ex.Message.Contains("PaddlePredictor"))
        {
            // This flag marks the filtered failure, which is handled after the try block.
            ocrExceptionType = 1;
        }

        if (ocrExceptionType == 1)
        {

            if (_options.EnableDebugSave)
            {
                await SaveDebugImageAsync(continuousMat, $"{region.Id}_99_FAILED", timestamp100ns);
            }
            _logger.LogTrace(
                "PaddleOCR detector failed for region {RegionId} ({Width}x{Height}, Type: {Type}). Region likely empty or low contrast.",
                region.Id, continuousMat.Width, continuousMat.Height, continuousMat.Type());
            return null;
        }
        if (result is null)
        {
            _logger.LogTrace("OCR returned null for region {RegionId}", region.Id);
            return null;
        }
        if (result.Regions is null || result.Regions.Length == 0)
        {
            _logger.LogTrace("No text detected in pre-cropped region {RegionId}", region.Id);
            return null;
        }

        var detectedTexts = new List<string>();
        var allTokens = new List<string>();
        var tokenConfidences = new Dictionary<string, float>();
        // With no MinConfidence set, the 0.75 floor is still applied to each line on this path.
        float minConf = region.MinConfidence ?? 0.75f;
        float totalConfidence = 0;
        int confidenceCount = 0;

        var keptRegions = new List<OcrTextLines.Box>(result.Regions.Length);
        // A line is dropped when it is blank, when it is empty after newlines are flattened and
        // PostFilterText runs, or when its score is below the floor.
        foreach (var r in result.Regions)
        {
            var text = r.Text;
            if (string.IsNullOrWhiteSpace(text))
                continue;

            var cleanedText = text.Replace("\r", " ").Replace("\n", " ").Trim();
            if (string.IsNullOrWhiteSpace(cleanedText))
                continue;

            cleanedText = PostFilterText(cleanedText, region);
            if (string.IsNullOrWhiteSpace(cleanedText))
            {
                _logger.LogDebug("Text in region {RegionId} filtered out by post-processing", region.Id);
                continue;
            }

            float score = r.Score;

            if (score < minConf)
            {

                if (region.Id == "warzone_lobby_info")
                {
                    _logger.LogTrace("Warzone lobby text filtered: Confidence={Confidence:F2} < Threshold={MinConfidence:F2}",
                        score, minConf);
                }
                _logger.LogTrace("Text '{Text}' in region {RegionId} filtered by confidence {Confidence:F2} < {MinConfidence:F2}",
                    cleanedText, region.Id, score, minConf);
                continue;
            }

            // The rectangle is kept so OcrTextLines.TallestLine can compare line heights.
            keptRegions.Add(new OcrTextLines.Box(r.Rect, cleanedText, score));
        }

        // TallestLine applies only to multiline regions. Recognizer-only results have a single
        // box, so they pass through unchanged.
        IReadOnlyList<OcrTextLines.Box> processedLines = region.Multiline == true && region.TallestLine
            ? OcrTextLines.TallestLine(keptRegions)
            : keptRegions;

        // A token that appears on several lines keeps the score of its first line. Example: "A B"
        // at 0.9 followed by "B C" at 0.8 leaves B at 0.9.
        foreach (var (_, text, score) in processedLines)
        {
            detectedTexts.Add(text);

            var lineTokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            allTokens.AddRange(lineTokens);
            foreach (var tok in lineTokens)
            {
                if (!tokenConfidences.ContainsKey(tok))
                    tokenConfidences[tok] = score;
            }

            totalConfidence += score;
            confidenceCount++;

            if (region.Id == "warzone_lobby_info")
            {
                _logger.LogTrace("Warzone lobby text: '{Text}', Confidence={Confidence:F2}", text, score);
            }

            _logger.LogTrace(
                "Detected text in pre-cropped {RegionId}: '{Text}' (confidence: {Confidence:F2})",
                region.Id, text, score);
        }

        if (detectedTexts.Count == 0)
        {
            if (region.Id == "warzone_lobby_info")
            {
                _logger.LogTrace("Warzone lobby: No text detected");
            }
            return null;
        }

        var combinedText = string.Join(" ", detectedTexts);

        // This is an unweighted mean over the kept lines. Two lines at 0.9 and 0.7 give 0.8,
        // whatever their lengths.
        var avgConfidence = confidenceCount > 0 ? totalConfidence / confidenceCount : 0f;

        return new OcrRegionResult(
            region.Id,
            combinedText,
            avgConfidence,
            allTokens,
            tokenConfidences.Count > 0 ? tokenConfidences : null);
    }

    /// <summary>
    /// Maps the region to a pixel rectangle in the resized frame and skips it with null when either
    /// side is under 20 px. After cropping, preprocessing and making the buffer contiguous, it
    /// races inference against DetectionTimeout. A timeout, a predictor failure or text removed by
    /// filtering returns an empty-text result; confidence below a set MinConfidence returns null.
    /// </summary>
    private async Task<OcrRegionResult?> ProcessRegionAsync(OnnxOcrEngine engine, Mat resizedMat, OcrRegion region, long timestamp100ns, CancellationToken ct)
    {

        var (x, y, w, h) = region.ToFramePixels(resizedMat.Width, resizedMat.Height);

        if (w < 20 || h < 20)
        {
            _logger.LogDebug("Skipping small region {RegionId} ({W}x{H}) - minimum size is {MinW}x{MinH}",
                region.Id, w, h, 20, 20);
            return null;
        }

        _logger.LogTrace("Processing region {RegionId} at ({X},{Y}) size ({W}x{H})",
            region.Id, x, y, w, h);

        // This constructor makes an ROI view that shares the resized frame's pixels, so the
        // preprocessed result may not be contiguous.
        using var roi = new Mat(resizedMat, new Rect(x, y, w, h));

        using var preprocessed = PreprocessRegion(roi, region);

        Mat inputToOcr;
        Mat? toDispose = null;
        // A non-contiguous image is cloned so the engine gets one contiguous buffer. Only that
        // clone is disposed in the finally.
        if (preprocessed.IsContinuous())
        {
            inputToOcr = preprocessed;
        }
        else
        {
            inputToOcr = preprocessed.Clone();
            toDispose = inputToOcr;
        }

        try
        {

            if (_options.EnableDebugSave)
            {
                var profile = region.Preproc ?? ProfileFromHint(region.OcrHint);
                await SaveDebugImageAsync(inputToOcr, $"{region.Id}_03_LEGACY_{profile?.ToString() ?? "none"}", timestamp100ns);
            }

            // The timeout only stops the wait. The inference keeps running on the engine after a
            // timeout result has been returned, so it reads its own copy of the image and releases
            // it when it ends.
            var ocrInput = inputToOcr.Clone();
            var ocrTask = Task.Run(() =>
            {
                using (ocrInput)
                    return region.TallestLine
                        ? engine.RunTallestLine(ocrInput, box => KeepsBox(box, region))
                        : engine.Run(ocrInput);
            });

            // The delay is tied to ct, so cancellation also ends the wait.
            var timeoutTask = Task.Delay(_options.DetectionTimeout, ct);

            var completedTask = await Task.WhenAny(ocrTask, timeoutTask).ConfigureAwait(false);

            if (completedTask != ocrTask)
            {
                _logger.LogWarning("OCR timeout for region {RegionId} after {TimeoutMs}ms", region.Id, _options.DetectionTimeout.TotalMilliseconds);
                // If this engine already has a timed-out read pending, the two are combined with
                // WhenAll. The finally in DetectAsync then returns the engine only after both have
                // finished.
                _timedOutReads.AddOrUpdate(engine, ocrTask, (_, earlier) => Task.WhenAll(earlier, ocrTask));
                // A timeout counts as an error and starts backoff. The region still appears in the
                // results, with empty text and zero confidence.
                UpdateMetricsError();
                ApplyBackoff();
                return new OcrRegionResult(region.Id, string.Empty, 0, []);
            }

            OnnxOcrResult? result;
            try
            {
                // Failures whose messages match these two strings are read as "no text". Other
                // exceptions propagate to the per-region catch in DetectInternalAsync.
                result = await ocrTask.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex.Message.Contains("PaddlePredictor") || ex.Message.Contains("run failed"))
            {
                _logger.LogTrace("PaddleOCR detector found no text in region {RegionId}", region.Id);
                return new OcrRegionResult(region.Id, string.Empty, 0, []);
            }

            // In tallest-line mode the boxes are filtered by the floor (0.75 when MinConfidence is
            // unset) before the tallest line is picked and joined. Otherwise the engine's whole
            // text is used.
            IReadOnlyList<OcrTextLines.Box>? perLine = null;
            if (region.TallestLine && result is not null)
            {
                var floor = region.MinConfidence ?? 0.75f;
                perLine = OcrTextLines.TallestLine(
                    result.Regions
                          .Where(r => !string.IsNullOrWhiteSpace(r.Text) && r.Score >= floor)
                          .Select(r => new OcrTextLines.Box(r.Rect, r.Text.Trim(), r.Score)));
            }
            string text = perLine is not null
                ? string.Join(" ", perLine.Select(b => b.Text))
                : result?.Text?.Trim() ?? string.Empty;

            // Double spaces are replaced in a single pass, so three spaces become two.
            var cleanedText = text.Replace("\r", " ").Replace("\n", " ").Replace("  ", " ").Trim();

            cleanedText = PostFilterText(cleanedText, region);

            // Text removed by post-filtering gives an empty-text result, not null, so the region
            // still appears in the results.
            if (string.IsNullOrWhiteSpace(cleanedText))
            {
                _logger.LogDebug("Text in region {RegionId} filtered out by post-processing", region.Id);
                return new OcrRegionResult(region.Id, string.Empty, 0, []);
            }

            // Tallest-line mode averages the kept boxes. Otherwise CalculateConfidence averages
            // the positive scores of every box.
            var confidence = perLine is not null
                ? (perLine.Count > 0 ? perLine.Average(b => b.Score) : 0f)
                : (result != null ? CalculateConfidence(result) : 0f);
            // Outside tallest-line mode the tokens come from the engine's raw text, before case
            // and charset filtering, so they can differ from cleanedText.
            var tokens = perLine is not null
                ? cleanedText.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                : (result != null ? ExtractTokens(result) : Array.Empty<string>());

            if (!string.IsNullOrEmpty(cleanedText))
            {
                // These two region ids are logged at Information level with their tokens; the
                // others are logged at Trace.
                if (region.Id == "loading_map_name" || region.Id == "loading_mode_name")
                {

                    _logger.LogInformation(
                        "🗺️ Map/Mode detection in {RegionId}: Text='{Text}', Confidence={Confidence:F2}, Tokens=[{Tokens}]",
                        region.Id, cleanedText, confidence, string.Join(", ", tokens));

                    if (text != cleanedText && !string.IsNullOrEmpty(text))
                    {
                        _logger.LogDebug("🗺️ Text cleanup: Raw='{Raw}' -> Clean='{Clean}'", text.Replace("\r", "\\r").Replace("\n", "\\n"), cleanedText);
                    }

                    if (region.Id == "loading_map_name" && !string.IsNullOrEmpty(cleanedText))
                    {
                        _logger.LogDebug("🗺️ Map text to match: '{Text}' - Check if this matches custom_maps list in policy", cleanedText);
                    }
                    else if (region.Id == "loading_mode_name" && !string.IsNullOrEmpty(cleanedText))
                    {
                        _logger.LogDebug("🗺️ Mode text to match: '{Text}' - Check if this matches custom_modes list in policy", cleanedText);
                    }
                }
                else
                {

                    _logger.LogTrace(
                        "OCR detected in region {RegionId}: Text='{Text}', Confidence={Confidence:F2}, Tokens=[{Tokens}]",
                        region.Id, cleanedText, confidence, string.Join(", ", tokens));
                }
            }
            else
            {

                if (region.Id == "loading_map_name" || region.Id == "loading_mode_name")
                {
                    _logger.LogInformation(
                        "🗺️ Map/Mode detection in {RegionId}: [EMPTY] Confidence={Confidence:F2}",
                        region.Id, confidence);
                }
                else
                {
                    _logger.LogTrace("OCR detected nothing in region {RegionId}: Confidence={Confidence:F2}",
                        region.Id, confidence);
                }
            }

            // On this path MinConfidence is checked against the overall confidence only when it is
            // set, and a low value returns null. Example: confidence 0.7 with a threshold of 0.8
            // drops the region.
            if (region.MinConfidence.HasValue)
            {
                if (confidence < region.MinConfidence.Value)
                {

                    if (region.Id == "loading_map_name" || region.Id == "loading_mode_name")
                    {
                        _logger.LogWarning(
                            "⚠️ {RegionId} FILTERED: confidence {Confidence:F2} < threshold {Threshold:F2}, Text='{Text}'",
                            region.Id, confidence, region.MinConfidence.Value, cleanedText ?? "(empty)");
                    }
                    else
                    {
                        _logger.LogTrace("Region {RegionId} confidence {Confidence:F2} below threshold {Threshold:F2}, Text='{Text}'",
                            region.Id, confidence, region.MinConfidence.Value, cleanedText ?? "(empty)");
                    }
                    return null;
                }
            }

            return new OcrRegionResult(region.Id, cleanedText!, confidence, tokens);
        }
        finally
        {
            // roi and preprocessed are disposed by their using declarations. The only extra Mat to
            // release is the contiguous clone.
            toDispose?.Dispose();
        }
    }

    /// <summary>
    /// Scores of zero or below are ignored. Example: boxes scored 0.9, 0.0 and 0.7 give 0.8.
    /// </summary>
    private float CalculateConfidence(OnnxOcrResult result)
    {

        if (result.Regions is null || result.Regions.Length == 0)
            return 0;

        var scores = result.Regions.Select(r => r.Score).Where(s => s > 0);
        var scoreList = scores.ToList();

        if (scoreList.Count == 0)
            return 0;

        return scoreList.Average();
    }

    /// <summary>
    /// Splits on spaces, tabs and line breaks, and drops empty pieces.
    /// </summary>
    private IReadOnlyList<string> ExtractTokens(OnnxOcrResult result)
    {
        if (string.IsNullOrWhiteSpace(result.Text))
            return [];

        return result.Text
            .Split([' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => !string.IsNullOrEmpty(t))
            .ToList();
    }

    /// <summary>
    /// Writes one PNG per call into a folder named by the local date and hour. The file name
    /// carries the prefix, the image size and the snapshot timestamp. The write runs on the thread
    /// pool, and every caller awaits it before the Mat is disposed. Failures are only logged.
    /// </summary>
    private async Task SaveDebugImageAsync(Mat mat, string prefix, long timestamp100ns)
    {
        try
        {
            var debugDir = VelveNo.WindowsApp.Core.Shared.AppPaths.Combine("DebugImages", "ocr_regions", DateTime.Now.ToString("yyyy-MM-dd_HH"));
            Directory.CreateDirectory(debugDir);

            var filename = $"{prefix}_{mat.Width}x{mat.Height}_{timestamp100ns}.png";
            var path = Path.Combine(debugDir, filename);

            await Task.Run(() => Cv2.ImWrite(path, mat));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save debug image");
        }
    }

    /// <summary>
    /// A success clears both the consecutive-error count and the backoff, so the next call does not
    /// wait.
    /// </summary>
    private void UpdateMetricsSuccess(double processingMs)
    {
        lock (_metricsLock)
        {
            _totalDetections++;
            _totalProcessingMs += processingMs;
            _maxProcessingMs = Math.Max(_maxProcessingMs, processingMs);
            _consecutiveErrors = 0;
            _currentBackoff = TimeSpan.Zero;
        }
    }

    private void UpdateMetricsError()
    {
        lock (_metricsLock)
        {
            _totalErrors++;
            _consecutiveErrors++;
        }
    }

    /// <summary>
    /// Computes base = min(InitialBackoffMs × 2^(n−1), MaxBackoffMs), with n being the consecutive
    /// errors capped at 10, and then adds up to 20% jitter. Example: with an initial 100 ms, a
    /// maximum of 5000 ms and n = 3, the base is 400 ms and the wait is 400–480 ms. The jitter is
    /// added after the clamp, so the wait can exceed MaxBackoffMs by up to 20%.
    /// </summary>
    private void ApplyBackoff()
    {
        lock (_metricsLock)
        {
            var backoffMultiplier = Math.Min(_consecutiveErrors, MaxConsecutiveErrorsForBackoff);
            var baseBackoff = Math.Min(
                _options.InitialBackoffMs * Math.Pow(2, (double)backoffMultiplier - 1),
                _options.MaxBackoffMs);

            var jitter = Random.Shared.NextDouble() * 0.2;
            _currentBackoff = TimeSpan.FromMilliseconds(baseBackoff * (1 + jitter));
            _nextRetryTime = DateTimeOffset.UtcNow + _currentBackoff;

            _logger.LogWarning(
                "Applying OCR backoff: {BackoffMs:F0}ms after {ConsecutiveErrors} errors, retry at {RetryTime:O}",
                _currentBackoff.TotalMilliseconds, _consecutiveErrors, _nextRetryTime);
        }
    }

    /// <summary>
    /// Only the first call does the work. _disposed is set under _lifecycleLock, so no engine
    /// builder can publish afterwards. Both pools then share a single ShutdownEngineWait budget,
    /// taken in order. Example: with a 2 s budget and 1.5 s spent closing the standard pool, the
    /// rotation pool gets 0.5 s. Close returns false, with the count of engines still in use, when
    /// its wait ran out.
    /// </summary>
    public void Dispose()
    {
        OcrEnginePool<OnnxOcrEngine>? standardPool;
        OcrEnginePool<OnnxOcrEngine>? rotationPool;
        lock (_lifecycleLock)
        {
            if (_disposed)
                return;
            _disposed = true;
            standardPool = _enginePool;
            rotationPool = _rotationEnginePool;
        }

        var waitClock = Stopwatch.StartNew();
        int leftInFlight = 0;
        foreach (var pool in new[] { standardPool, rotationPool })
        {
            if (pool is null)
                continue;
            var remaining = _options.ShutdownEngineWait - waitClock.Elapsed;
            if (!pool.Close(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, out int inUseAfterWait))
                leftInFlight += inUseAfterWait;
        }

        // The summary is flushed after the pools close, so drops and reads recorded during
        // shutdown are included.
        _summary?.Flush();

        if (leftInFlight > 0)
        {
            _logger.LogWarning(
                "PaddleOCR adapter disposed with {InUse} engines still reading after {WaitMs} ms; each is freed when its read ends",
                leftInFlight, waitClock.ElapsedMilliseconds);
        }

        _logger.LogInformation(
            "PaddleOCR adapter disposed. Total: {Total}, Errors: {Errors}, Avg: {AvgMs:F1}ms, Rotation engines: {RotationEngines}, waited {WaitMs} ms for reads in flight",
            _totalDetections, _totalErrors, _totalDetections > 0 ? _totalProcessingMs / _totalDetections : 0, _rotationEngines.Count, waitClock.ElapsedMilliseconds);
    }

    /// <summary>
    /// Applies the per-region preprocess profile to a region ROI.
    /// </summary>
    private Mat PreprocessRegion(Mat roi, OcrRegion region)
    {
        return OcrRegionPreprocessing.Apply(roi, region, _logger);
    }

    /// <summary>
    /// Used here only to name debug images when a region has no explicit Preproc.
    /// </summary>
    private OcrPreprocProfile? ProfileFromHint(OcrHint? hint) => OcrRegionPreprocessing.ProfileFromHint(hint);

    /// <summary>
    /// Used as the box filter for RunTallestLine. A box is kept only if it has text, meets the
    /// confidence floor (0.75 by default) and is still non-empty after newline flattening and
    /// PostFilterText.
    /// </summary>
    private bool KeepsBox(OnnxOcrResultRegion box, OcrRegion region)
    {
        if (string.IsNullOrWhiteSpace(box.Text) || box.Score < (region.MinConfidence ?? 0.75f))
            return false;
        var cleaned = box.Text.Replace("\r", " ").Replace("\n", " ").Trim();
        return cleaned.Length > 0 && !string.IsNullOrWhiteSpace(PostFilterText(cleaned, region));
    }

    /// <summary>
    /// Runs the steps in a fixed order: case normalization, letter-to-digit mapping in numeric
    /// contexts, charset stripping, validation, then a trim. Example: with charset "0-9" and input
    /// "l2O", the mapping gives "120" and the charset step keeps it. An empty return means the text
    /// was rejected.
    /// </summary>
    private string PostFilterText(string text, OcrRegion region)
    {

        if (region.CaseNorm != null)
        {
            text = region.CaseNorm switch
            {
                OcrCaseNorm.Upper => text.ToUpperInvariant(),
                OcrCaseNorm.Lower => text.ToLowerInvariant(),
                OcrCaseNorm.Title => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(text.ToLowerInvariant()),
                _ => text
            };
        }

        if (!string.IsNullOrEmpty(region.Charset))
        {
            // The context is numeric when the hint is Numbers or when the charset consists only of
            // digits and '-'.
            var isNumericContext = region.OcrHint == OcrHint.Numbers ||
                                   region.Charset.All(c => char.IsDigit(c) || c == '-');
            if (isNumericContext && !string.IsNullOrEmpty(text))
            {
                // Map confusable letters to digits in numeric contexts.
                if (text.Contains('O')) { text = text.Replace('O', '0'); }
                if (text.Contains('o')) { text = text.Replace('o', '0'); }
                if (text.Contains('I')) { text = text.Replace('I', '1'); }
                if (text.Contains('l')) { text = text.Replace('l', '1'); }
            }
        }

        if (!string.IsNullOrEmpty(region.Charset))
        {
            try
            {
                // The charset is placed raw inside a character class, so it uses regex class
                // syntax: "A-Z0-9" keeps uppercase letters and digits. An invalid pattern is
                // logged and the text is kept unstripped.
                var pattern = $"[^{region.Charset}]";
                text = System.Text.RegularExpressions.Regex.Replace(text, pattern, "",
                    System.Text.RegularExpressions.RegexOptions.Compiled);
            }
            catch (ArgumentException ex)
            {
                _logger.LogWarning("Invalid charset pattern '{Charset}' for region {RegionId}: {Error}",
                    region.Charset, region.Id, ex.Message);
            }
        }

        if (!string.IsNullOrEmpty(region.ValidationRegex))
        {
            try
            {
                // The match ignores case. Text that does not match becomes empty, which callers
                // treat as filtered out. An invalid regex is logged and the text passes unchecked.
                if (!System.Text.RegularExpressions.Regex.IsMatch(text, region.ValidationRegex,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled))
                {
                    return string.Empty;
                }
            }
            catch (ArgumentException ex)
            {
                _logger.LogWarning("Invalid validation regex '{Regex}' for region {RegionId}: {Error}",
                    region.ValidationRegex, region.Id, ex.Message);
            }
        }

        return text.Trim();
    }
}
