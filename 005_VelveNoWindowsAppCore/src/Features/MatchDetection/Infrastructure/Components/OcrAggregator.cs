using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

/// <summary>
///     Temporal aggregation of OCR results with explicit retention windows.
///     Maintains a sliding window of detections to absorb transient OCR misses
///     and provide stable text for downstream processing.
/// </summary>
public sealed class OcrAggregator : IOcrAggregator, IDisposable
{
    /// <summary>
    /// Limits full scans of the dictionary to once per 5 seconds of AddDetection traffic; reads
    /// filter by retention independently.
    /// </summary>
    private static readonly TimeSpan PruneInterval = TimeSpan.FromSeconds(5);

    // Match one or more whitespace characters for aggressive normalization
    private static readonly Regex WhitespaceNormalizer = new(@"\s+", RegexOptions.Compiled);

    private readonly object _lock = new();
    private readonly ILogger<OcrAggregator> _logger;

    /// <summary>
    ///     Thread-safe storage for OCR detections with temporal metadata.
    /// </summary>
    private readonly ConcurrentDictionary<string, TimestampedDetection> _aggregatedText;

    /// <summary>
    ///     Clock for time-agnostic testing.
    /// </summary>
    private readonly IClock _clock;

    /// <summary>
    ///     Retention window for detections. Detections older than this are pruned unless re-confirmed.
    /// </summary>
    private TimeSpan _retentionWindow;

    /// <summary>
    ///     Last time a full prune was executed.
    /// </summary>
    private DateTimeOffset _lastPruneTime;

    public OcrAggregator(
        ILogger<OcrAggregator> logger,
        OcrConsumerOptions options,
        IClock clock = null)
    {
        _logger = logger;
        // Falls back to wall-clock time when no clock is injected.
        _clock = clock ?? new SystemClock();
        _lastPruneTime = _clock.UtcNow;

        _retentionWindow = options.DetectionRetentionWindow;
        // Case-insensitive keys mean region ids differing only in case share one entry.
        _aggregatedText = new ConcurrentDictionary<string, TimestampedDetection>(
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    ///     Update aggregation options (e.g., retention window).
    /// </summary>
    public void UpdateOptions(OcrConsumerOptions options)
    {
        lock (_lock)
        {
            var oldWindow = _retentionWindow;
            _retentionWindow = options.DetectionRetentionWindow;

            // Log if retention window changed
            if (oldWindow != _retentionWindow)
            {
                _logger.LogDebug(
                    "Aggregator retention window changed from {OldWindow}s to {NewWindow}s",
                    oldWindow.TotalSeconds, _retentionWindow.TotalSeconds);

                // Prune detections that are now outside the new window
                PruneDetections(_clock.UtcNow, true);
            }
        }
    }

    /// <summary>
    ///     Add new OCR detection results with timestamp.
    ///     Existing text is refreshed with new freshness metadata.
    ///     Aggressively normalizes whitespace to reduce noise before aggregation.
    /// </summary>
    public void AddDetection(long timestampTicks, OcrDetectionResult result)
    {
        var now = _clock.UtcNow;

        // Detections with empty or whitespace text are skipped, so a blank OCR read never replaces
        // the last good text; the old entry ages out by LastSeen instead.
        foreach (var (regionId, regionResult) in result.RegionResults)
        {
            var text = regionResult.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                continue;
            }

            // Normalizing collapses runs of whitespace to one space so "A  B\n" and "A B" store
            // identical text.
            var normalized = NormalizeWhitespace(text);

            // Update or add with timestamp
            _aggregatedText.AddOrUpdate(
                regionId,
                // Add new detection
                new TimestampedDetection(
                    normalized,
                    regionId,
                    now,
                    timestampTicks,
                    regionResult.Confidence,
                    result.Metadata),
                // Update existing detection (refresh LastSeen)
                (k, existing) =>
                {
                    // Prefer higher confidence or newer snapshot, but always update LastSeen
                    if (timestampTicks > existing.SnapshotTimestamp ||
                        (timestampTicks == existing.SnapshotTimestamp && regionResult.Confidence > existing.Confidence))
                    {
                        return new TimestampedDetection(
                            normalized,
                            regionId,
                            now,
                            timestampTicks,
                            regionResult.Confidence,
                            result.Metadata);
                    }

                    // Keep existing text but refresh LastSeen
                    return existing with { LastSeen = now };
                });
        }

        // Periodic pruning
        PruneIfNeeded(now);
    }

    /// <summary>
    ///     Get aggregated results within retention window.
    /// </summary>
    public OcrTextResults GetAggregatedResults()
    {
        var now = _clock.UtcNow;
        // Expired entries are filtered here as well, since pruning runs at most every 5 seconds
        // and may not have removed them yet.
        var cutoff = now - _retentionWindow;

        // Collect non-expired detections
        var validDetections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var validConfidences = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        var allWords = new List<string>();
        var metadata = new Dictionary<string, string>();

        // Track timestamp and metadata from most recent detection
        var minTimestamp = long.MaxValue;
        var maxTimestamp = long.MinValue;
        var detectionCount = 0;
        var totalConfidence = 0.0;
        IReadOnlyDictionary<string, string> latestFrameMetadata = null;
        var latestSeenTime = DateTimeOffset.MinValue;

        foreach (var kvp in _aggregatedText)
        {
            var regionId = kvp.Key;
            var detection = kvp.Value;

            // Filter by retention window
            if (detection.LastSeen < cutoff)
            {
                continue;
            }

            validDetections[regionId] = detection.Text;
            validConfidences[regionId] = detection.Confidence;

            // Add words for legacy support
            var regionWords = detection.Text.Split(new[] { ' ', '\t', '\n', '\r' },
                StringSplitOptions.RemoveEmptyEntries);
            allWords.AddRange(regionWords);

            detectionCount++;
            totalConfidence += detection.Confidence;
            minTimestamp = Math.Min(minTimestamp, detection.SnapshotTimestamp);
            maxTimestamp = Math.Max(maxTimestamp, detection.SnapshotTimestamp);

            // Track the most recently seen detection's metadata
            if (detection.LastSeen > latestSeenTime && detection.FrameMetadata != null)
            {
                latestSeenTime = detection.LastSeen;
                latestFrameMetadata = detection.FrameMetadata;
            }
        }

        // Copy metadata
        if (latestFrameMetadata != null)
        {
            foreach (var kvp in latestFrameMetadata)
            {
                metadata[kvp.Key] = kvp.Value;
            }
        }

        // Calculate aggregated metrics
        var averageConfidence = 0f;
        if (detectionCount > 0)
        {
            averageConfidence = (float)(totalConfidence / detectionCount);
            metadata["AggregatedConfidence"] = averageConfidence.ToString("F2");
            metadata["AggregatedDetectionCount"] = detectionCount.ToString();
            // Spread between the oldest and newest snapshot among the kept regions, e.g. ticks
            // 10,000,000 and 15,000,000 give 500 ms.
            metadata["AggregatedTimeSpanMs"] = ((maxTimestamp - minTimestamp) / TimeSpan.TicksPerMillisecond)
                .ToString();
        }

        return new OcrTextResults(
            validDetections,
            allWords,
            averageConfidence,
            validConfidences,
            null,
            minTimestamp == long.MaxValue ? 0 : minTimestamp,
            metadata);
    }

    /// <summary>
    ///     Clear all aggregated text.
    /// </summary>
    public void Clear()
    {
        var count = _aggregatedText.Count;
        _aggregatedText.Clear();

        if (count > 0)
        {
            _logger.LogDebug("Cleared {Count} aggregated detections", count);
        }
    }

    private static string NormalizeWhitespace(string text)
    {
        // Trim first (fast)
        var trimmed = text.Trim();

        // Single-pass regex: replace all whitespace sequences with a single space (one allocation)
        return WhitespaceNormalizer.Replace(trimmed, " ");
    }

    private void PruneIfNeeded(DateTimeOffset now)
    {
        // Unlocked fast path; the check is repeated under the lock so concurrent callers prune
        // only once per interval.
        if (now - _lastPruneTime < PruneInterval)
        {
            return;
        }

        lock (_lock)
        {
            // Double-check after acquiring lock
            if (now - _lastPruneTime < PruneInterval)
            {
                return;
            }

            PruneDetections(now, false);
        }
    }

    private void PruneDetections(DateTimeOffset now, bool force)
    {
        // Updated before scanning so a forced prune also postpones the next periodic one.
        _lastPruneTime = now;

        // Collect expired keys
        var cutoff = now - _retentionWindow;

        var expiredKeys = new List<string>();
        foreach (var kvp in _aggregatedText)
        {
            if (kvp.Value.LastSeen < cutoff)
            {
                expiredKeys.Add(kvp.Key);
            }
        }

        // Remove expired detections
        if (expiredKeys.Count > 0)
        {
            foreach (var key in expiredKeys)
            {
                // TryRemove tolerates keys removed concurrently; an entry refreshed between the
                // scan and removal can still be dropped and will reappear on its next read.
                _aggregatedText.TryRemove(key, out _);
            }

            _logger.LogTrace("Pruned {Count} expired detections (forced: {Forced})",
                expiredKeys.Count, force);
        }
    }

    /// <summary>
    ///     Clean up resources.
    /// </summary>
    public void Dispose()
    {
        _aggregatedText.Clear();
    }

    /// <summary>
    ///     Detection result with timestamp metadata.
    /// </summary>
    private sealed record TimestampedDetection(
        string Text,
        string RegionId,
        DateTimeOffset LastSeen,
        long SnapshotTimestamp,
        float Confidence,
        IReadOnlyDictionary<string, string> FrameMetadata);
}
