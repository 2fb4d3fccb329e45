namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Represents an extracted ROI crop snapshot.
/// </summary>
public sealed record RoiSnapshot(OcrRegion Region, OcrSnapshot Snapshot);

/// <summary>
/// Represents a single OCR extraction with region and crops.
/// </summary>
public sealed class OcrExtraction : IDisposable
{
    private IReadOnlyList<RoiSnapshot>? _crops;

    public OcrExtraction(
        OcrRegionPlan regionPlan,
        long timestampTicks,
        IReadOnlyList<RoiSnapshot> crops,
        TimeSpan extractionTime)
    {
        RegionPlan = regionPlan ?? throw new ArgumentNullException(nameof(regionPlan));
        TimestampTicks = timestampTicks;
        _crops = crops ?? throw new ArgumentNullException(nameof(crops));
        ExtractionTime = extractionTime;
    }

    /// <summary>
    /// The OCR region plan that was used.
    /// </summary>
    public OcrRegionPlan RegionPlan { get; }

    /// <summary>
    /// The timestamp of the source frame.
    /// </summary>
    public long TimestampTicks { get; }

    /// <summary>
    /// Time taken to perform the extraction.
    /// </summary>
    public TimeSpan ExtractionTime { get; }

    /// <summary>
    /// Takes ownership of the extracted ROI crop snapshots; later calls return an empty list.
    /// </summary>
    public IReadOnlyList<RoiSnapshot> TakeCrops()
    {
        // The atomic swap lets exactly one caller receive the crops even under concurrent calls;
        // after that, the extraction no longer owns or frees those snapshots.
        var crops = Interlocked.Exchange(ref _crops, null);
        return crops ?? Array.Empty<RoiSnapshot>();
    }

    /// <summary>
    /// Disposing after TakeCrops frees nothing, because ownership has moved to the caller;
    /// disposing twice is harmless for the same reason.
    /// </summary>
    public void Dispose()
    {
        var crops = Interlocked.Exchange(ref _crops, null);
        if (crops != null)
        {
            foreach (var crop in crops)
            {
                // Each snapshot is disposed here only while the extraction still owns it.
                crop.Snapshot.Dispose();
            }
        }
    }
}
