using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Infrastructure;

/// <summary>
/// Bridges <see cref="IFinalizationRetryPort"/> to the existing
/// <see cref="IJournaledFinalizationRunner"/> + <see cref="IFinalizationJournal"/>
/// abstractions. Reads the persisted <c>FinalizationJournal</c> row (which
/// carries the recording path and the serialized
/// <see cref="FinalizationContext"/>), reconstructs the context, and delegates
/// to the journaled runner which handles the SUCCESS + TerminalFailed updates.
/// </summary>
public sealed class FinalizationRetryPort : IFinalizationRetryPort
{
    private readonly IFinalizationJournal _journal;
    private readonly IJournaledFinalizationRunner _runner;
    private readonly ILogger<FinalizationRetryPort> _logger;

    public FinalizationRetryPort(
        IFinalizationJournal journal,
        IJournaledFinalizationRunner runner,
        ILogger<FinalizationRetryPort> logger)
    {
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Turns one journal row into a retry verdict. Unknown, TerminalFailed and Aborted rows all
    /// report Terminal without running anything, so the caller stops retrying them rather than
    /// looping forever.
    /// </summary>
    public async Task<FinalizationRetryOutcome> RetryAsync(
        Guid matchGuid,
        CancellationToken ct = default)
    {
        var row = await _journal.GetAsync(matchGuid, ct);
        if (row is null)
        {
            _logger.LogWarning(
                "[FinalizationRetryPort] Retry requested for unknown match {MatchGuid}, skipping",
                matchGuid);
            // A missing row has nothing to rebuild a context from, so retrying later could never
            // succeed; Terminal ends the retry cycle.
            return FinalizationRetryOutcome.Terminal;
        }

        // A TerminalFailed row is already terminal — no need to invoke the runner.
        if (row.Status == "TerminalFailed")
        {
            _logger.LogDebug(
                "[FinalizationRetryPort] Match {MatchGuid} already TerminalFailed, short-circuiting without RunAsync",
                matchGuid);
            return FinalizationRetryOutcome.Terminal;
        }

        // An aborted (false start) match has no recording worth finalizing, so the runner is
        // skipped as for TerminalFailed.
        if (row.Status == "Aborted")
        {
            _logger.LogDebug(
                "[FinalizationRetryPort] Match {MatchGuid} was Aborted (false start), short-circuiting without RunAsync",
                matchGuid);
            return FinalizationRetryOutcome.Terminal;
        }

        var context = BuildContext(row);
        // The runner owns the journal transitions, so this class never writes the row status
        // itself on the normal path.
        var outcome = await _runner.RunAsync(context, ct);

        // Any FinalizationRunOutcome value added later throws here instead of being silently read
        // as success or retry.
        return outcome switch
        {
            FinalizationRunOutcome.Completed => FinalizationRetryOutcome.Completed,
            FinalizationRunOutcome.TerminalFailure => FinalizationRetryOutcome.Terminal,
            FinalizationRunOutcome.RetryableFailure => FinalizationRetryOutcome.Retryable,
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, "Unmapped FinalizationRunOutcome"),
        };
    }

    /// <summary>
    /// Called by the caller once its retry limit is spent; the journal update stays with the runner
    /// so the transition logic lives in one place.
    /// </summary>
    public Task MarkTerminalCapExhaustedAsync(
        Guid matchGuid,
        CancellationToken ct = default)
        => _runner.MarkTerminalCapExhaustedAsync(matchGuid, ct);

    /// <summary>
    /// Reconstructs a <see cref="FinalizationContext"/> from the journal row.
    /// Prefers the serialized JSON for <c>Match_Facts</c> continuity; falls
    /// back to a minimal context built from row primitives when the JSON is
    /// absent.
    /// </summary>
    private static FinalizationContext BuildContext(FinalizationJournalRow row)
    {
        // Whitespace-only JSON counts as absent and takes the fallback path rather than failing to
        // parse.
        if (!string.IsNullOrWhiteSpace(row.ContextJson))
        {
            // A JSON literal null deserializes to null and is turned into an exception; malformed
            // JSON throws from the serializer. Either way the exception escapes RetryAsync instead
            // of becoming an outcome.
            return JsonSerializer.Deserialize<FinalizationContext>(row.ContextJson)
                ?? throw new InvalidOperationException($"Failed to deserialize finalization context for match {row.MatchGuid}");
        }

        // Fallback context: duration is zero and input data, settings, start time, video QPC and
        // facts are all null, so later steps get only the ids and the video path.
        return new FinalizationContext(
            SessionId: new GameSessionId(row.SessionGuid),
            MatchId: new MatchId(row.MatchGuid),
            RecordingId: new RecordingId(row.RecordingGuid),
            Duration: TimeSpan.Zero,
            FinalPath: row.VideoPath,
            InputDataPath: null!,
            RecordingSettingsJson: null!,
            StartTime: null,
            VideoQpc: null,
            FactsAtStop: null!);
    }
}
