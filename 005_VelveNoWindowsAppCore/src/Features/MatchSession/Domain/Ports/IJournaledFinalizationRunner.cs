using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

/// <summary>
/// Result of a single journaled finalization pass.
/// </summary>
public enum FinalizationRunOutcome
{
    /// <summary>
    /// Completed leaves the row clear-eligible, RetryableFailure leaves it Failed for a later
    /// retry, and TerminalFailure leaves it awaiting operator repair, never retried.
    /// </summary>
    Completed,
    RetryableFailure,
    TerminalFailure,
}

/// <summary>
/// Runs one finalization pass that is recorded in the finalization journal:
/// opens a Running row, produces the final/local file, then Completed or
/// durable Failed.
/// </summary>
public interface IJournaledFinalizationRunner
{
    /// <summary>
    /// Enqueues a retry of a match's finalization only when its journal row is retryable
    /// (<c>Failed</c>); a <c>Crashed</c> match is repaired losslessly, a <c>Running</c> row is already
    /// in its serialized critical section, and a terminal row needs operator repair, so all of them
    /// report <c>false</c>. The decision is made under the runner's finalization decision lock, the
    /// same lock <see cref="RunAsync"/> and media-use-failure repair hold while gating and opening a
    /// row, so this check-and-enqueue is atomic with respect to row writes and never bypasses a
    /// concurrent in-progress source assembly.
    /// </summary>
    Task<bool> EnqueueRetryIfNotActiveAsync(Guid matchGuid, CancellationToken ct = default);

    /// <summary>
    /// Extracts metadata and atomically publishes hard-keyed local artifacts for one match context.
    /// </summary>
    Task<FinalizationRunOutcome> RunAsync(FinalizationContext context, CancellationToken ct = default);

    /// <summary>
    /// Records in the journal that a recording has started for the match.
    /// </summary>
    Task RecordRecordingStartedAsync(
        Guid matchGuid,
        Guid sessionGuid,
        Guid recordingGuid,
        InProgressRecording recording,
        int? ownerLocalUserId,
        CancellationToken ct = default);

    /// <summary>
    /// Marks the match's row terminal once its retries are exhausted.
    /// </summary>
    Task MarkTerminalCapExhaustedAsync(Guid matchGuid, CancellationToken ct = default);

    /// <summary>
    /// Records an aborted recording in the journal so its discarded clip is not adopted again.
    /// </summary>
    Task RecordAbortedAsync(Guid matchGuid, Guid sessionGuid, Guid recordingGuid, string discardedPath, string detail, CancellationToken ct = default);

    /// <summary>
    /// Durable terminal write for a stopped-empty recording that produced no playable video,
    /// reusing the canonical <see cref="FinalizationRunOutcome.Completed"/> channel. Never throws.
    /// </summary>
    Task RecordNoPlayableVideoAsync(FinalizationContext context, string detail, CancellationToken ct = default);
}
