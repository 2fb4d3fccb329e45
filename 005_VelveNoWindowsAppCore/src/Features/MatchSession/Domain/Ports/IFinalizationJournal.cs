using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

/// <summary>
/// Write-ahead log of finalization for a single match. A match row is cleared
/// ("pending delete") only after it reaches <c>Completed</c>, so anything not
/// completed survives a power-cut or ungraceful exit and can be retried at next
/// launch. The concern is finalization only, not video deletion.
/// </summary>
public interface IFinalizationJournal
{
    /// <summary>
    /// Reads the durable finalization row for <paramref name="matchGuid"/>, or null if none exists.
    /// </summary>
    Task<FinalizationJournalRow?> GetAsync(Guid matchGuid, CancellationToken ct = default);

    /// <summary>
    /// Reserves the next pre-record attempt and stores the recording identity before encoder materialization.
    /// Returns false when a reachable post-capture state already owns <paramref name="matchGuid"/>.
    /// </summary>
    Task<bool> BeginRecordingAsync(
        Guid matchGuid,
        Guid sessionGuid,
        Guid recordingGuid,
        InProgressRecording recording,
        int? ownerLocalUserId,
        CancellationToken ct = default);

    /// <summary>
    /// Lists the retryable (<c>Recording</c>, <c>Failed</c>) rows across all local users, used by
    /// the reaper. Active/running/terminal rows are excluded.
    /// </summary>
    Task<IReadOnlyList<FinalizationJournalRow>> ListRecordingAsync(CancellationToken ct = default);

    /// <summary>
    /// Lists the raw <c>Recording</c> rows (across users) as <c>Recording_json</c> strings, in
    /// startup-sweep order. Unfiltered counterpart of <c>ListRecordingAsync</c> for the
    /// orphan/salvage pass, which runs before any user is resolved. Sweep-lifetime.
    /// </summary>
    Task<IReadOnlyList<string>> ListRecordingJsonAsync(CancellationToken ct = default);

    /// <summary>
    /// Atomically opens a finalization attempt: inside a single transaction it
    /// upserts the match row (or Failed -> Recording reopen) and sets it Running.
    /// Returns the row to hand to the finalization pass.
    /// </summary>
    Task<FinalizationJournalRow> OpenRunningAsync(
        FinalizationContext context,
        CancellationToken ct = default);

    /// <summary>
    /// Atomically persists the current final path (single committed write).
    /// </summary>
    Task CheckpointVideoPathAsync(Guid matchGuid, string videoPath, CancellationToken ct = default);

    /// <summary>
    /// Terminal success. Setting Completed makes the row clear-eligible.
    /// </summary>
    Task MarkCompletedAsync(Guid matchGuid, CancellationToken ct = default);

    /// <summary>
    /// Retryable-or-repairable failure; the row stays for a later retry.
    /// </summary>
    Task MarkFailedAsync(
        Guid matchGuid,
        FinalizationFailureCode code,
        string detail,
        CancellationToken ct = default);

    /// <summary>
    /// Terminal blocker needing operator repair (e.g. no authenticated user);
    /// not retried by design.
    /// </summary>
    Task MarkTerminalAsync(
        Guid matchGuid,
        FinalizationFailureCode code,
        string detail,
        CancellationToken ct = default);

    /// <summary>
    /// Marks a discarded recording row <c>Failed</c> with the real recording <paramref name="sessionGuid"/>/
    /// <paramref name="recordingGuid"/>, so the second startup sweep's <c>ListRecordingAsync</c> (which only
    /// returns retryable rows) no longer re-enumerates and deletes a freshly colliding path. Superseded
    /// after finalization begins rather than adopted: <c>OpenRunningAsync</c> owns the row and the
    /// archive target, so a colliding path cannot delete or overwrite this match's finalization.
    /// <paramref name="sessionGuid"/>/<paramref name="recordingGuid"/> are the
    /// structured projection of the journal's <c>RecordingId</c>.
    /// </summary>
    Task AdoptOrphanAsync(
        Guid matchGuid,
        Guid sessionGuid,
        Guid recordingGuid,
        string videoPath,
        CancellationToken ct = default);

    /// <summary>
    /// Records the operator abort on the journal row's <c>Recording_json</c> so startup
    /// never re-adopts a deliberately discarded clip: marks the recording <c>ConsumedAt</c>,
    /// drops the final/mark/policy sidecars (the clip file stays on disk), and fails the row.
    /// Native startup reports no active capture, so this cannot delete live recording data.
    /// No-op when the row (or its <c>Recording_json</c>) is missing.
    /// </summary>
    Task MarkAbortedAsync(Guid matchGuid, Guid sessionGuid, Guid recordingGuid, string discardedPath, string detail, CancellationToken ct = default);

    /// <summary>
    /// Bounds a finalization drain's per-match rows to <c>Failed</c>, UNLESS the current pass already
    /// reached <c>Completed</c> (a success is never clobbered to <c>Failed</c>). Best-effort cleanup of a
    /// leaked row only; the backstop never drops the row or the encoded video.
    /// </summary>
    Task ForceFailIfStillRunningAsync(Guid matchGuid, CancellationToken ct = default);
}
