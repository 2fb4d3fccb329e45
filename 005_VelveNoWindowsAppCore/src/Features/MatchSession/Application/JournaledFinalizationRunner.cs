/*
 * Drives the finalization of one match through a durable journal, so each attempt's outcome
 * survives a crash and later calls can tell whether to skip, retry or stop. RunAsync reads the
 * journal row and returns early for Completed, TerminalFailed and Aborted rows. Otherwise it opens
 * the row as running, calls the saga, and records the result as completed, retryable failed or
 * terminal; a terminal result also publishes a MatchFailed event. Retries are queued as outbox
 * entries of type "finalize" keyed by the match guid. The remaining entry points write journal
 * states for recording start, abort, a missing video and an exhausted retry budget.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Coordinates the saga, the finalization journal, the outbox and the event bus; all fields are
/// readonly, so any coordination between concurrent calls rests on the journal and outbox
/// themselves.
/// </summary>
public sealed class JournaledFinalizationRunner : IJournaledFinalizationRunner
{
    /// <summary>
    /// The same tag is used both to look for an active entry and to enqueue one, so both calls
    /// address the same kind of outbox work.
    /// </summary>
    internal const string OutboxEntryType = "finalize";

    private readonly MatchSessionSaga _saga;
    private readonly IFinalizationJournal _journal;
    /// <summary>
    /// The outbox repository is not injected directly; each enqueue resolves it inside its own
    /// async scope, which is disposed when that call ends.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventBus _eventBus;
    private readonly IClock _clock;
    private readonly ILogger<JournaledFinalizationRunner> _logger;

    public JournaledFinalizationRunner(
        MatchSessionSaga saga,
        IFinalizationJournal journal,
        IServiceScopeFactory scopeFactory,
        IEventBus eventBus,
        IClock clock,
        ILogger<JournaledFinalizationRunner> logger)
    {
        _saga = saga ?? throw new ArgumentNullException(nameof(saga));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// If the journal already holds a final state, this returns without calling the saga; an
    /// Aborted row maps to TerminalFailure. A missing row, or any status other than the three
    /// checked, falls through to a new attempt.
    /// </summary>
    public async Task<FinalizationRunOutcome> RunAsync(FinalizationContext context, CancellationToken ct = default)
    {
        Guid matchGuid = context.MatchId.Value;

        FinalizationJournalRow? existing = await _journal.GetAsync(matchGuid, ct);
        if (existing is not null && existing.Status == "Completed")
        {
            _logger.LogDebug(
                "[FinalizationRunner] Match {MatchGuid} already Completed, skipping re-run",
                matchGuid);
            return FinalizationRunOutcome.Completed;
        }

        if (existing is not null && existing.Status == "TerminalFailed")
        {
            _logger.LogDebug(
                "[FinalizationRunner] Match {MatchGuid} already TerminalFailed, skipping re-run",
                matchGuid);
            return FinalizationRunOutcome.TerminalFailure;
        }

        if (existing is not null && existing.Status == "Aborted")
        {
            // Why: an aborted (false-start) match is gone for good - no later enqueue may
            // resurrect it into the finalize pipeline.
            _logger.LogDebug(
                "[FinalizationRunner] Match {MatchGuid} was Aborted (false start, recording discarded), skipping run",
                matchGuid);
            return FinalizationRunOutcome.TerminalFailure;
        }

        // The row is marked running before the saga starts, so a crash mid-saga leaves a running
        // row that recovery can detect.
        await _journal.OpenRunningAsync(context, ct);

        try
        {
            FinalizationResult result;
            try
            {
                result = await _saga.FinalizeAsync(context, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[FinalizationRunner] Saga threw for match {MatchId}",
                    context.MatchId);
                result = FinalizationResult.Failed(
                    FinalizationFailureCode.Unexpected,
                    true,
                    ex.Message);
            }

            if (result.IsCompleted)
            {
                await _journal.MarkCompletedAsync(matchGuid, ct);
                return FinalizationRunOutcome.Completed;
            }

            FinalizationFailureCode? code = result.FailureCode;

            FinalizationFailureCode resolvedCode = code.Value;

            // For a terminal failure, the row is written first and the event is published
            // afterwards, so subscribers never hear of a failure the journal lacks. A retryable
            // failure only marks the row failed; this method neither publishes nor enqueues a
            // retry.
            if (!result.Retryable)
            {
                await _journal.MarkTerminalAsync(matchGuid, resolvedCode, result.Detail, ct);
                await PublishMatchFailedAsync(matchGuid, context.SessionId.Value, resolvedCode, result.Detail, ct);
                return FinalizationRunOutcome.TerminalFailure;
            }

            await _journal.MarkFailedAsync(matchGuid, resolvedCode, result.Detail, ct);
            return FinalizationRunOutcome.RetryableFailure;
        }
        finally
        {
            // Runs on every exit, including when a Mark call or the publish throws, so the row is
            // never left running after this attempt ends.
            await _journal.ForceFailIfStillRunningAsync(matchGuid, ct);
        }
    }

    /// <summary>
    /// Returns false without writing when an active finalize entry already exists for the match,
    /// and true once a new entry is enqueued.
    /// </summary>
    public async Task<bool> EnqueueRetryIfNotActiveAsync(Guid matchGuid, CancellationToken ct = default)
    {
        await using AsyncServiceScope scope = _scopeFactory.CreateAsyncScope();
        IOutboxRepository outboxRepository = scope.ServiceProvider.GetRequiredService<IOutboxRepository>();

        if (await outboxRepository.HasActiveEntryAsync(OutboxEntryType, matchGuid, ct))
        {
            return false;
        }

        // The owner comes from the journal row first, then from the current sync owner if that
        // service is registered. If neither yields a value, the entry is enqueued with a null
        // owner.
        int? ownerUserId = (await _journal.GetAsync(matchGuid, ct))?.OwnerLocalUserId;
        if (!ownerUserId.HasValue)
        {
            ISyncOwner? syncOwner = scope.ServiceProvider.GetService<ISyncOwner>();
            if (syncOwner is not null)
            {
                ownerUserId = (await syncOwner.GetCurrentAsync(ct))?.LocalUserId;
            }
        }

        // The match guid is stored both inside the JSON payload and as the correlation guid of the
        // entry.
        await outboxRepository.EnqueueAsync(new OutboxEntry
        {
            Type = OutboxEntryType,
            PayloadJson = JsonSerializer.Serialize(new FinalizeRetryPayload(matchGuid)),
            CorrelationGuid = matchGuid,
            OwnerLocalUserId = ownerUserId
        }, ct);

        return true;
    }

    /// <summary>
    /// Writes the initial journal row when recording starts. When BeginRecordingAsync reports that
    /// nothing was written, the existing row is kept as it is and only a debug line is logged; this
    /// is not treated as an error.
    /// </summary>
    public async Task RecordRecordingStartedAsync(
        Guid matchGuid,
        Guid sessionGuid,
        Guid recordingGuid,
        InProgressRecording recording,
        int? ownerLocalUserId,
        CancellationToken ct = default)
    {
        bool wrote = await _journal.BeginRecordingAsync(
            matchGuid, sessionGuid, recordingGuid, recording, ownerLocalUserId, ct);
        if (!wrote)
        {
            _logger.LogDebug(
                "[FinalizationRunner] Match {MatchGuid} already had a journal row at its recording start; left as it is",
                matchGuid);
        }
    }

    /// <summary>
    /// An unknown match is logged and ignored. A row that is already TerminalFailed returns early,
    /// so no second MatchFailed event is published for it.
    /// </summary>
    public async Task MarkTerminalCapExhaustedAsync(Guid matchGuid, CancellationToken ct = default)
    {
        FinalizationJournalRow? row = await _journal.GetAsync(matchGuid, ct);
        if (row is null)
        {
            _logger.LogError(
                "[FinalizationRunner] MarkTerminalCapExhaustedAsync called for unknown match {MatchGuid}",
                matchGuid);
            return;
        }

        if (row.Status == "TerminalFailed")
        {
            _logger.LogDebug(
                "[FinalizationRunner] Match {MatchGuid} already TerminalFailed, no-op (no re-publish)",
                matchGuid);
            return;
        }

        // Why: the cap-exhaustion call carries no fresh code; the durable row does, so the
        // terminal failure stays classified. A default still covers a row that carries no failure code.
        FinalizationFailureCode code = row.FailureCode ?? FinalizationFailureCode.Unexpected;
        await _journal.MarkTerminalAsync(matchGuid, code, row.FailureDetail, ct);
        await PublishMatchFailedAsync(matchGuid, row.SessionGuid, code, row.FailureDetail, ct);
        _logger.LogWarning(
            "[FinalizationRunner] Match {MatchGuid} exhausted its finalize retry budget - terminal",
            matchGuid);
    }

    /// <summary>
    /// Writes Aborted without checking the current status. Once a row is Aborted, RunAsync and
    /// RecordNoPlayableVideoAsync both refuse to act on it.
    /// </summary>
    public async Task RecordAbortedAsync(
        Guid matchGuid,
        Guid sessionGuid,
        Guid recordingGuid,
        string discardedPath,
        string detail,
        CancellationToken ct = default)
    {
        await _journal.MarkAbortedAsync(matchGuid, sessionGuid, recordingGuid, discardedPath, detail, ct);
        _logger.LogInformation(
            "[FinalizationRunner] Match {MatchGuid} journaled Aborted (false start, recording discarded)",
            matchGuid);
    }

    /// <summary>
    /// Journals a match as terminally failed with NoPlayableVideo without ever calling the saga.
    /// Rows already in a final state are left untouched.
    /// </summary>
    public async Task RecordNoPlayableVideoAsync(
        FinalizationContext context,
        string detail,
        CancellationToken ct = default)
    {
        Guid matchGuid = context.MatchId.Value;

        FinalizationJournalRow? existing = await _journal.GetAsync(matchGuid, ct);
        if (existing is not null
            && (existing.Status == "Completed" || existing.Status == "TerminalFailed"
                || existing.Status == "Aborted"))
        {
            _logger.LogDebug(
                "[FinalizationRunner] Match {MatchGuid} already {Status}, not journaling it without a video",
                matchGuid, existing.Status);
            return;
        }

        // Opening the row from the context comes first because MarkTerminalAsync receives only the
        // match guid, not the session or recording data.
        await _journal.OpenRunningAsync(context, ct);

        try
        {
            await _journal.MarkTerminalAsync(
                matchGuid, FinalizationFailureCode.NoPlayableVideo, detail, ct);
            await PublishMatchFailedAsync(
                matchGuid, context.SessionId.Value, FinalizationFailureCode.NoPlayableVideo, detail, ct);
            _logger.LogWarning(
                "[FinalizationRunner] Match {MatchGuid} has no playable video - journaled TerminalFailed: {Detail}",
                matchGuid, detail);
        }
        finally
        {
            // Why: never leave the journal row RUNNING once this path ends - a crash mid-publish must not let
            // recovery requeue the match for a finalize attempt that can only hit the same missing video again.
            await _journal.ForceFailIfStillRunningAsync(matchGuid, ct);
        }
    }

    /// <summary>
    /// The finalization code is mapped to the match-level failure code, and its enum name is also
    /// passed as text. The timestamp comes from the injected clock, and each call creates a new
    /// Guid, so two publishes for the same match carry distinct event ids. If PublishAsync throws,
    /// the warning below is not logged.
    /// </summary>
    private async Task PublishMatchFailedAsync(
        Guid matchGuid, Guid sessionGuid, FinalizationFailureCode code, string? detail, CancellationToken ct)
    {
        MatchFailureCode failureCode = FinalizationFailureCodeMapping.ToMatchFailureCode(code);

        await _eventBus.PublishAsync(new MatchFailed(
            new GameSessionId(sessionGuid),
            new MatchId(matchGuid),
            failureCode,
            code.ToString(),
            detail,
            null,
            _clock.UtcNow,
            Guid.NewGuid(),
            1,
            matchGuid,
            null,
            null), ct);

        _logger.LogWarning(
            "[FinalizationRunner] MatchFailed published for {MatchGuid}: {Code} ({Detail})",
            matchGuid, code, detail);
    }
}

/// <summary>
/// Serialized as the outbox payload; with default System.Text.Json options the property keeps its
/// name, producing an object with a single MatchGuid field.
/// </summary>
public sealed record FinalizeRetryPayload(Guid MatchGuid);
