namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// Window-filtered analysis-queue state: queued requests with their requested-at times and processing requests with
/// their started-at times, plus the figures the estimates rest on. All estimate methods return minutes (rounded up) or
/// <c>null</c> when the median service time isn't known.
/// </summary>
public sealed record AnalysisQueueSnapshot(DateTime AsOfUtc,
                                           IReadOnlyList<DateTime> QueuedRequestedAtUtc,
                                           IReadOnlyList<DateTime> ProcessingStartedAtUtc,
                                           int AwaitingUploadCount,
                                           TimeSpan? MedianServiceTime,
                                           int ServiceSampleSize,
                                           int CompletionsLastHour,
                                           int WorkerSlots)
{
    /// <summary>
    /// The floor for the time a processing request has left: 1 minute (a running request is never reported as done).
    /// </summary>
    public static readonly TimeSpan MinimumRemaining = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The minimum number of recorded runs for a median service time.
    /// </summary>
    public const int MinimumServiceSamples = 3;

    /// <summary>
    /// The cap on the % progress estimate of a currently running analysis, so it never reads as done while the row is
    /// still processing.
    /// </summary>
    public const int MaxProgressPct = 95;

    public int QueuedCount => QueuedRequestedAtUtc.Count;

    public int ProcessingCount => ProcessingStartedAtUtc.Count;

    /// <summary>
    /// How long a request added now would take to finish: the work already ahead of it (queued + processing) in worker
    /// rounds plus its own.
    /// </summary>
    public int? EstimateNewRequestMinutes() => Rounds(ProcessingCount + QueuedCount);

    /// <summary>
    /// How long a queued request would take to finish: how many queued requests are ahead of it (by requested-at time)
    /// plus the processing ones, as worker rounds plus its own. <paramref name="requestedAtUtc"/> <c>null</c> ⇒ a
    /// request just being added.
    /// </summary>
    public int? EstimateQueuedMinutes(DateTime? requestedAtUtc)
    {
        var requested = requestedAtUtc ?? AsOfUtc;
        // Only requests strictly earlier count as ahead, so one with the same requested-at time is
        // not counted against itself.
        return Rounds(ProcessingCount + QueuedRequestedAtUtc.Count(t => t < requested));
    }

    /// <summary>
    /// How long a processing request has left, from how long it's been running.
    /// </summary>
    public int? EstimateProcessingMinutes(DateTime? startedAtUtc)
    {
        if (MedianServiceTime is not { } service) return null;
        // A null start counts as just started, giving the full median; a run past the median goes
        // negative and is lifted to the one-minute floor.
        var remaining = service - (AsOfUtc - (startedAtUtc ?? AsOfUtc));
        return CeilMinutes(remaining < MinimumRemaining ? MinimumRemaining : remaining);
    }

    /// <summary>
    /// A % progress estimate (<c>0..MaxProgressPct</c>) of a processing request, from how long it's been running
    /// against the median service time.
    /// </summary>
    public int? EstimateProcessingProgressPct(DateTime? startedAtUtc)
    {
        // A zero or negative median would divide by zero or flip the sign, so it yields null
        // rather than a percentage.
        if (MedianServiceTime is not { } service || service <= TimeSpan.Zero) return null;
        var elapsed = AsOfUtc - (startedAtUtc ?? AsOfUtc);
        // A start time later than AsOfUtc gives negative elapsed time and clamps to 0; 30 s into a
        // 120 s median gives 25.
        return (int)Math.Clamp(Math.Floor(elapsed.TotalSeconds / service.TotalSeconds * 100), 0, MaxProgressPct);
    }

    private int? Rounds(int ahead)
    {
        if (MedianServiceTime is not { } service) return null;
        // A zero or negative slot count is treated as one worker, so the division below never
        // divides by zero.
        var slots = Math.Max(1, WorkerSlots);
        // Integer division rounds up to the round that holds this request: with 2 slots and 3
        // ahead, (3 + 2) / 2 = 2 rounds; with 0 ahead it is always 1 round, the request's own.
        var rounds = (ahead + slots) / slots;
        return CeilMinutes(service * rounds);
    }

    /// <summary>
    /// Rounds up, so 61 seconds reports as 2 minutes and a partial minute is never dropped.
    /// </summary>
    private static int CeilMinutes(TimeSpan time) => (int)Math.Ceiling(time.TotalMinutes);
}
