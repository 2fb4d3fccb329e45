using VelveNo.WindowsApp.Core.Features.Recording;

namespace VelveNo.WindowsApp.Core.Shared.Application.Time;

/// <summary>
/// Monotonic clock pinned to a single session origin.
///
/// The previous implementation froze its origin at *agent* start, so a
/// long-running agent's second session timed everything against the first
/// session's origin — offsets ~3661s-into-session on a 0s segment.
///
/// The origin is now the first <b>captured frame's</b> QPC tick, set by
/// the pipeline via <c>SetOrigin</c> (or the static <c>PinnedTo</c> factory)
/// before any sampling. This eliminates the WGC request-to-first-frame
/// "origin lie" that caused +4ms startup drift.
///
/// <c>Create</c> remains the inject-and-not-pin path: a bare, unpinned
/// clock. Callers that need a frame-truthful origin must pin via
/// <c>PinnedTo</c> or call <c>SetOrigin</c> themselves.
///
/// A clock serves exactly one episode. The host keeps a <i>ready</i> clock that
/// is never pinned: resolving <see cref="ISessionClock"/> in the recording scope
/// produces a fresh origin-unset clock, and that scope's
/// <c>RecordingRunner.StartAsync</c> calls <c>SetOrigin</c> (its own
/// <b>Lifecycle Ownership</b> note). The cached host singleton is never pinned
/// directly — a pinned clock throws on a second <c>SetOrigin</c>, which is
/// right for a double origin-pin and wrong for a shared long-lived clock. Resolving
/// the factory per use is not the answer either: each resolution yields a clock a
/// <i>different</i> scope then owns. One <c>SetOrigin</c> per scope is the
/// invariant.
/// </summary>
public interface ISessionClock
{
    /// <summary>
    /// Today: <c>Stopwatch.GetTimestamp()</c> directly.
    /// Tomorrow: maybe <c>QueryInterruptTimePrecise()</c> if D3DKMT misses bite.
    /// </summary>
    Int64 Ticks { get; }

    /// <summary>
    /// Current UTC reconstructed from the pinned session origin.
    /// Pinned per-session, so segments within a session all share the same UTC base.
    /// </summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>
    /// Pure ticks arithmetic against the pinned origin, returned as a TimeSpan.
    /// </summary>
    TimeSpan Since(Int64 startTicks);

    /// <summary>
    /// Converts a session-origin-relative ticks value to UTC. On the produce side, the
    /// post-match-report DTO stamps <c>MatchRow.captured_at</c> with the frozen relative
    /// origin (NOT epoch UTC), so the backend's <c>MatchTemporalGuard.HasPlausibleCapturedAt</c>
    /// — epoch ms in the past, +24h future window — silently dropped every dispatch key and
    /// matched the kill-feed fallback (~60% miss) until this conversion landed.
    /// </summary>
    DateTimeOffset UtcAt(Int64 ticks);

    /// <summary>
    /// QPC frequency in Hz. Always the same value per process; cached for callers that
    /// need it without re-reading the QPC syscall.
    /// </summary>
    Int64 Frequency { get; }

    /// <summary>
    /// The pinned session origin: the first captured frame's QPC tick. <c>0</c>
    /// until the origin has been set (only ever true for a clock that is not yet
    /// owned by an episode — see the <b>Lifecycle Ownership</b> note above).
    /// </summary>
    Int64 OriginQpc { get; }
}
