using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
/// Multi-region OCR pipeline with GPU-based extraction and parallel recognition.
/// 
/// Uses a single device texture with GPU-side cropping for all regions
/// instead of one GPU->CPU memory transfer per region.
/// </summary>
public sealed class OcrPipeline : IOcrPipeline, IAsyncDisposable
{
    private readonly ILogger<OcrPipeline> _logger;
    private readonly ISurfaceConverter _surfaceConverter;
    private readonly IOcrDetectionPort _ocrEngine;
    private readonly IOptionsMonitor<OcrConsumerOptions>? _options;
    private readonly OcrPerformanceSummary? _summary;

    private bool _disposed;

    // Carries each region's last read between ticks so one that hasn't changed
    // can be handed back without running OCR on it again.
    private readonly UnchangedRegionReuse _reuse = new();

    public OcrPipeline(
        ILogger<OcrPipeline> logger,
        ISurfaceConverter surfaceConverter,
        IOcrDetectionPort ocrEngine,
        // Optional: without options the unchanged-crop check stays on;
        // without a summary no tick is recorded.
        IOptionsMonitor<OcrConsumerOptions>? options = null,
        OcrPerformanceSummary? summary = null)
    {
        _logger = logger;
        _surfaceConverter = surfaceConverter;
        _ocrEngine = ocrEngine;
        _options = options;
        _summary = summary;

        // Left off, every crop in the frame goes to the recogniser on every tick
        // and the savings of reusing unchanged crops are gone. Announce it once, not per tick.
        if (options is { CurrentValue.ReuseUnchangedCrops: false })
            _logger.LogWarning("[ocr] ReuseUnchangedCrops is off: every crop goes to the recognizer, unchanged or not");
    }

    /// <summary>
    /// Stage 1 - GPU work only: cut every region's crop out of the frame.
    /// Returns null when no region produced a usable crop.
    /// </summary>
    public async Task<OcrExtraction?> ExtractAsync(
        IDirect3DSurface surface,
        long timestampTicks,
        OcrRegionPlan regionPlan,
        CancellationToken ct)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(OcrPipeline));
        if (regionPlan.Regions.Count == 0)
        {
            _logger.LogTrace("Skipping OCR pipeline - no regions in plan {RoiSetId}", regionPlan.RoiSetId);
            return null;
        }

        var extractionSw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Single GPU texture + GPU-side cropping
            var roiSnapshots = await _surfaceConverter.ExtractRoisAsync(
                surface,
                regionPlan.Regions,
                regionPlan.RoiSetId,
                timestampTicks,
                ct);
            extractionSw.Stop();

            // A non-empty plan can still yield no crops. That case is null, like an empty plan, so
            // the caller never receives an extraction with nothing to recognize.
            if (roiSnapshots.Count == 0)
            {
                _logger.LogDebug("No valid ROIs extracted from surface");
                return null;
            }

            return new OcrExtraction(regionPlan, timestampTicks, roiSnapshots, extractionSw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("OCR pipeline cancelled");
            throw;
        }
        catch (Exception ex)
        {
            extractionSw.Stop();
            _logger.LogError(
                ex,
                "OCR pipeline failed for ROI set {RoiSetId} with {RegionCount} regions after {ElapsedMs}ms",
                regionPlan.RoiSetId,
                regionPlan.Regions.Count,
                extractionSw.ElapsedMilliseconds);
            return null;
        }
    }

    /// <summary>
    /// Stage 2 - run recognition on an extraction.
    /// Everything time-dependent happened in ExtractAsync; this does no GPU work.
    /// </summary>
    public async Task<OcrDetectionResult?> RecognizeAsync(OcrExtraction extraction, CancellationToken ct,
        IRegionReadGate? gate = null)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(OcrPipeline));

        var regionPlan = extraction.RegionPlan;
        var timestampTicks = extraction.TimestampTicks;
        var extractionMs = (long)extraction.ExtractionTime.TotalMilliseconds;
        var ocrSw = System.Diagnostics.Stopwatch.StartNew();

        // From here every snapshot is the pipeline's to release.
        var roiSnapshots = extraction.TakeCrops();

        try
        {
            // The gate reads conditions from another region's recognition, so a region is
            // gated only when the region its condition names is part of this extraction.
            // The wait for that region's task runs on the gated region's own task.
            var indexById = new Dictionary<string, int>(StringComparer.Ordinal);
            // Region ids are compared ordinally. With duplicate ids the later index wins, and a
            // gated region then waits on that one.
            for (var i = 0; i < roiSnapshots.Count; i++)
                indexById[roiSnapshots[i].Region.Id] = i;

            // Every region starts concurrently. A gated region's task first waits for the
            // region its condition names and consults the gate, so nothing ungated waits on it.
            var regionTasks = new Task<(string RegionId, OcrDetectionResult? Result, long Queue, long Excess)>[roiSnapshots.Count];
            var reusedRegions = 0;
            var conditionSkipped = 0;

            // A condition that names a region absent from this extraction leaves the region
            // ungated, so it is read as if it had no condition. Without a gate no region is gated
            // at all.
            bool IsGatedRegion(OcrRegion region) =>
                gate is not null && region.ReadIf is { } c && indexById.ContainsKey(c.RegionId);

            // Ungated regions are started in a first pass so their tasks are in regionTasks before
            // any gated region looks one up in the second pass.
            for (var i = 0; i < roiSnapshots.Count; i++)
            {
                var (region, snapshot) = roiSnapshots[i];
                if (!IsGatedRegion(region))
                    regionTasks[i] = RecognizeRegionAsync(region, snapshot);
            }

            for (var i = 0; i < roiSnapshots.Count; i++)
            {
                var (region, snapshot) = roiSnapshots[i];
                if (!IsGatedRegion(region))
                    continue;

                // The gated region waits on the task already stored for the region its condition
                // names. IsGatedRegion has checked that this id is in indexById, so the lookup
                // cannot miss.
                var gateTask = regionTasks[indexById[region.ReadIf!.RegionId]];
                regionTasks[i] = GateThenRecognizeAsync(region, snapshot, gateTask);
            }

            async Task<(string RegionId, OcrDetectionResult? Result, long Queue, long Excess)> GateThenRecognizeAsync(
                OcrRegion region, OcrSnapshot snapshot,
                Task<(string RegionId, OcrDetectionResult? Result, long Queue, long Excess)>? gateTask)
            {
                // The gate task is awaited before the gate is consulted, so a gated region never
                // decides on a half-finished read. Its result is a single-region detection, so
                // only the condition's region id is looked up in it.
                // A condition naming itself or a gated region not yet started has no task here,
                // and the gate then receives null as for a region that produced no detection.
                (string RegionId, OcrDetectionResult? Result, long Queue, long Excess) gated;
                try
                {
                    gated = gateTask is null ? default : await gateTask.ConfigureAwait(false);
                }
                catch
                {
                    snapshot.Dispose();
                    throw;
                }
                var gateResult = gated.Result;
                // When the bound region produced no detection, was skipped, or has no entry for
                // its id, the gate receives null instead of text and decides what that means.
                var bound = gateResult?.RegionResults.TryGetValue(region.ReadIf!.RegionId, out var r) == true ? r.Text : null;

                if (gate!.ShouldRead(region, bound))
                    return await RecognizeRegionAsync(region, snapshot).ConfigureAwait(false);

                // Nothing to read this tick: release the snapshot without recognizing.
                // Timings stay zero so they keep meaning recognition time.
                snapshot.Dispose();
                // Region tasks run concurrently, so both counters are incremented with Interlocked
                // and read only after WhenAll.
                Interlocked.Increment(ref conditionSkipped);
                return (region.Id, new OcrDetectionResult(
                    new Dictionary<string, OcrRegionResult>(),
                    timestampTicks, TimeSpan.Zero, null, null, null), 0L, 0L);
            }

            Task<(string RegionId, OcrDetectionResult? Result, long Queue, long Excess)>
                RecognizeRegionAsync(OcrRegion region, OcrSnapshot snapshot)
            {
                // The thumbnail describes the pixels the engine receives. With reuse switched
                // off there is none, so no earlier read can be handed back.
                RegionThumbnail? thumbnail = _options?.CurrentValue.ReuseUnchangedCrops == false
                    ? null
                    : RegionThumbnail.From(snapshot);

                // TryReuse can succeed with a null reused result. That is a remembered empty read,
                // so the region is counted as reused but adds no entry to the combined results.
                if (_reuse.TryReuse(region, thumbnail, timestampTicks, out var reused))
                {
                    snapshot.Dispose();
                    Interlocked.Increment(ref reusedRegions);
                    var reuse = new Dictionary<string, OcrRegionResult>();
                    if (reused is not null)
                    {
                        reuse[region.Id] = reused;
                    }

                    // A reused region finishes synchronously with zero timings, so it never shows
                    // up as the slowest region or as engine wait.
                    return Task.FromResult<(string RegionId, OcrDetectionResult? Result, long Queue, long Excess)>(
                        (region.Id, new OcrDetectionResult(reuse, timestampTicks, TimeSpan.Zero, null, null, null), 0L, 0L));
                }

                // Engine work runs off thread
                return Task.Run(async () =>
                {
                    var regionSw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        var singleRegionList = new List<OcrRegion> { region };
                        var detection = await _ocrEngine.DetectAsync(snapshot, singleRegionList, ct);
                        regionSw.Stop();

                        // Keep only a result that is allowed to stand in for future recognition.
                        if (detection is null || detection.Error is not null)
                        {
                            _reuse.Forget(region);
                        }
                        else
                        {
                            detection.RegionResults.TryGetValue(region.Id, out var regionResult);
                            // A successful detection with no entry for this region is still
                            // remembered, as a null result, which later reuse returns as an empty
                            // read.
                            _reuse.Remember(region, thumbnail, regionResult, timestampTicks);
                        }

                        // Split the wall-clock time into time the engine spent on this region
                        // and time spent waiting before the engine could start it.
                        var engine = detection is null ? regionSw.ElapsedMilliseconds : (long)detection.ProcessingTime.TotalMilliseconds;
                        var queue = Math.Max(0, regionSw.ElapsedMilliseconds - engine);
                        // By position, the third tuple item holds engine milliseconds and the
                        // fourth the wait, and the combining loop reads them in that order.
                        return (region.Id, detection, engine, queue);
                    }
                    finally
                    {
                        snapshot.Dispose();
                    }
                });
            }

            // WhenAll rethrows the first fault. Cancellation then reaches the
            // OperationCanceledException handler and is rethrown, and any other fault is logged
            // and turned into a null result.
            var regionResults = await Task.WhenAll(regionTasks);
            ocrSw.Stop();

            // The extraction time is added in milliseconds, truncated, so TotalMs can differ by up
            // to a millisecond from totalProcessingTime.
            var totalElapsedMs = extractionMs + ocrSw.ElapsedMilliseconds;
            var totalProcessingTime = extraction.ExtractionTime + ocrSw.Elapsed;

            // The tick is recorded before combining, so even a tick that returns null because
            // nothing was read is counted.
            _summary?.RecordTick(regionPlan.RoiSetId, totalElapsedMs, reusedRegions);

            // Combine results from all regions
            var allRegionResults = new Dictionary<string, OcrRegionResult>();
            OcrErrorInfo? firstError = null;
            var combinedDiagnostic = new List<string>();
            var regionTimings = new List<(string RegionId, long ElapsedMs)>();
            long maxQueueMs = 0;
            float totalConfidence = 0;
            var successfulRegions = 0;

            // Results are combined in region order. A later duplicate key overwrites an earlier
            // one, but every entry still adds to the confidence sum and to successfulRegions.
            foreach (var (regionId, detection, elapsedMs, queueMs) in regionResults)
            {
                regionTimings.Add((regionId, elapsedMs));
                maxQueueMs = Math.Max(maxQueueMs, queueMs);

                if (detection is not null)
                {
                    foreach (var kvp in detection.RegionResults)
                    {
                        allRegionResults[kvp.Key] = kvp.Value;
                        totalConfidence += kvp.Value.Confidence;
                        successfulRegions++;
                    }

                    // Only the first error in region order is kept. Later errors survive only
                    // through their diagnostic text.
                    if (firstError is null && detection.Error is not null)
                    {
                        firstError = detection.Error;
                    }

                    if (!string.IsNullOrEmpty(detection.DiagnosticInfo))
                    {
                        combinedDiagnostic.Add(detection.DiagnosticInfo);
                    }
                }
            }

            // If no regions succeeded, return null instead of empty dictionary
            if (allRegionResults.Count == 0)
            {
                _logger.LogTrace("No OCR results from any region");
                return null;
            }

            // The average covers only regions that returned an entry. For example, 0.9 and 0.7
            // give 0.80, and skipped or failed regions don't pull it down.
            var avgConfidence = successfulRegions > 0 ? totalConfidence / successfulRegions : 0;
            var slowestRegion = regionTimings.OrderByDescending(t => t.ElapsedMs).FirstOrDefault();

            // Performance metrics for this tick, including engine and wait times per region.
            var perfMetrics = new Dictionary<string, string>
            {
                ["RoiSetId"] = regionPlan.RoiSetId,
                ["RegionCount"] = regionPlan.Regions.Count.ToString(),
                ["SuccessfulRegions"] = successfulRegions.ToString(),
                ["TotalMs"] = totalElapsedMs.ToString(),
                ["ExtractionMs"] = extractionMs.ToString(),
                ["OcrMs"] = ocrSw.ElapsedMilliseconds.ToString(),
                ["AvgConfidence"] = avgConfidence.ToString("F2"),
                ["SlowestRegion"] = $"{slowestRegion.RegionId}:{slowestRegion.ElapsedMs}ms",
                ["MaxEngineWaitMs"] = maxQueueMs.ToString(),
                ["ReusedRegions"] = reusedRegions.ToString(),
                ["ConditionSkippedRegions"] = conditionSkipped.ToString(),
                ["ParallelProcessing"] = "true",
                ["GpuExtracted"] = "true",
                ["Engine"] = _ocrEngine.EngineId,
            };

            var perfDiagnostic = $"Extraction:{extractionMs}ms, OCR:{ocrSw.ElapsedMilliseconds}ms, Total:{totalElapsedMs}ms";
            if (combinedDiagnostic.Count > 0)
            {
                // The timing summary always comes first in the joined diagnostic, followed by each
                // region's own text separated by "; ".
                combinedDiagnostic.Insert(0, perfDiagnostic);
            }
            else
            {
                combinedDiagnostic.Add(perfDiagnostic);
            }

            var result = new OcrDetectionResult(
                allRegionResults,
                timestampTicks,
                totalProcessingTime,
                string.Join("; ", combinedDiagnostic),
                firstError,
                perfMetrics);

            var perfLog = new System.Text.StringBuilder();
            perfLog.AppendLine($"OCR Performance ({regionPlan.RoiSetId}):");
            perfLog.AppendLine($"  Total: {totalElapsedMs}ms");
            perfLog.AppendLine($"  - ROI Extraction: {extractionMs}ms");
            perfLog.AppendLine($"  - OCR Processing: {ocrSw.ElapsedMilliseconds}ms (parallel)");
            perfLog.AppendLine($"  - Regions: {successfulRegions}/{regionPlan.Regions.Count} succeeded, {reusedRegions} unchanged (last read reused)");
            perfLog.AppendLine($"  - Avg Confidence: {avgConfidence:F2}");
            perfLog.AppendLine($"  - Slowest Region: {slowestRegion.RegionId} ({slowestRegion.ElapsedMs}ms, engine time only)");
            perfLog.AppendLine($"  - Max wait for a free OCR engine: {maxQueueMs}ms");

            // The breakdown is built on every tick but is logged only past 200 ms of extraction
            // plus recognition.
            if (totalElapsedMs > 200)
            {
                _logger.LogDebug("OCR pipeline very slow: {ElapsedMs}ms > 200ms\n{PerfBreakdown}",
                    totalElapsedMs, perfLog.ToString());
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("OCR pipeline cancelled");
            throw;
        }
        catch (Exception ex)
        {
            ocrSw.Stop();
            _logger.LogError(
                ex,
                "OCR pipeline failed for ROI set {RoiSetId} with {RegionCount} regions after {ElapsedMs}ms",
                regionPlan.RoiSetId,
                regionPlan.Regions.Count,
                extractionMs + ocrSw.ElapsedMilliseconds);
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;

        // Disposal only sets the flag. Both stages check it on entry, but calls already running
        // continue.
        _disposed = true;

        _logger.LogDebug("OCR pipeline disposed");
        await ValueTask.CompletedTask;
    }
}
