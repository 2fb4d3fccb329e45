using System;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Outcome of a manual finalization retry pass. The caller maps each case to UI state:
/// <see cref="Completed"/> clears the warning, <see cref="Retryable"/> keeps it with
/// fresh wording, and <see cref="Terminal"/> escalates to the final support warning.
/// </summary>
public enum FinalizationRetryOutcome
{
    /// <summary>All recoverable work for the match is now complete.</summary>
    Completed,
    /// <summary>This pass made progress or part of the work stays retryable.</summary>
    Retryable,
    /// <summary>The match is verified AND permanently unrecoverable — only a fresh record can upload.</summary>
    Terminal
}

/// <summary>
/// Domain port for owner-initiated finalization retry: re-check a single verified
/// match, enqueue remaining work, and distinguish retryable from terminal outcomes.
/// Deliberately matchGuid-only so the caller can only select historical match metadata
/// — it can never supply a path or filename.
/// </summary>
public interface IFinalizationRetryPort
{
    /// <summary>
    /// Runs one bounded finalization pass for the given match. Never re-records,
    /// re-stamps attribution, or alters historical values; only converges remaining
    /// captured work (upload, analysis, stale-state cleanup).
    /// </summary>
    Task<FinalizationRetryOutcome> RetryAsync(Guid matchGuid, CancellationToken ct = default);

    /// <summary>
    /// Marks a verified-terminal match's capped obligation as exhausted so the warning
    /// stops reappearing across sessions, WITHOUT terminalizing the row (the match stays
    /// re-findable). The caller presents the persistent support warning.
    /// </summary>
    Task MarkTerminalCapExhaustedAsync(Guid matchGuid, CancellationToken ct = default);
}
