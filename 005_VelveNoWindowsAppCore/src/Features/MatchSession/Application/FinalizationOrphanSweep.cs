/*
 * Runs as a background startup participant that first reconciles leftover journal rows, then hands
 * off to a single background wait loop for the user-dependent work. StartAsync subscribes to
 * sign-in and identity changes, attempts reconciliation within a time budget, and then signals the
 * loop. The loop wakes on each signal or every poll interval. It runs the user pass and then
 * re-checks remembered Running rows, both serialized by one pass lock. The user pass needs a
 * signed-in user, an open database gate and a known sync owner. It then recovers interrupted
 * recordings, releases foreign adoptions and sweeps the recordings folder, adopting untracked
 * files through the journal and runner.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

// Startup recovery for finalization.
//
// Every start, signed in or out, leftover 'Running' and 'Failed' journal rows are
// reconciled: a stale 'Running' row is retried or marked terminal once its attempt
// cap is exhausted; a recent one is remembered and re-checked later once it has gone
// stale. 'Failed' rows are re-enqueued unless they failed with NoFinalPath or
// exhausted their attempt cap, in which case they are marked terminal.
//
// Once a user is signed in and the sync owner is known, interrupted recordings in
// the configured recordings folder are recovered, foreign adoptions are released,
// and untracked .mp4 files VelveNo recorded are adopted into the journal and
// enqueued, up to a per-run cap.
/// <summary>
/// Reconciles leftover finalization journal rows and adopts orphan recordings.
/// </summary>
public sealed class FinalizationOrphanSweep : IStartupParticipant, IDisposable
{
    /// <summary>
    /// Only this many orphans are adopted per sweep; further candidates are still counted so the
    /// warning can report how many remain.
    /// </summary>
    internal const int MaxAdoptionsPerRun = 50;

    // A file written within this window may still be in progress; it is skipped
    // and picked up by a later sweep instead.
    internal static readonly TimeSpan StillWritingGuard = TimeSpan.FromMinutes(10.0);

    // A 'Running' journal row not updated for this long is treated as left over
    // from an attempt that is no longer running.
    internal static readonly TimeSpan RunningStaleThreshold = TimeSpan.FromMinutes(10.0);

    /// <summary>
    /// Applied separately to each reconciliation and to each folder sweep through a linked token
    /// source, so a timeout can be told apart from cancellation by the caller.
    /// </summary>
    private static readonly TimeSpan SweepTimeBudget = TimeSpan.FromSeconds(30.0);

    private readonly IDbContextFactory<VelveNo.WindowsApp.Data.LocalDbContext> _dbContextFactory;

    private readonly IFinalizationJournal _journal;

    private readonly IRecordingsDirectoryScanner _scanner;

    private readonly IJournaledFinalizationRunner _runner;

    private readonly IConfigFacade _configFacade;

    private readonly IDatabaseGate _databaseGate;

    private readonly IClock _clock;

    private readonly VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.DataSyncOptions _options;

    private readonly ILogger<FinalizationOrphanSweep> _logger;

    private readonly InterruptedRecordingRecovery _recovery;

    private readonly IUserContext _userContext;

    private readonly ISyncOwner _syncOwner;

    private readonly IEventBus? _eventBus;

    private readonly IIdentityContext? _identity;

    private readonly IForeignRecordingRelease? _foreignRelease;

    /// <summary>
    /// User id for which a full pass finished; the same id short-circuits later passes to success,
    /// while a different id triggers a new pass.
    /// </summary>
    private string? _completedForUserId;

    /// <summary>
    /// Set only after ReconcileJournalAsync returns without throwing; while false, the user pass
    /// runs reconciliation itself before its own work.
    /// </summary>
    private bool _reconciled;

    /// <summary>
    /// Count of one: it serializes the user pass and the Running-row re-check, which both open a
    /// context and call the runner.
    /// </summary>
    private readonly SemaphoreSlim _passLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Maximum count of one, so any number of signals before the loop wakes collapses into a single
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _userSignal = new SemaphoreSlim(0, 1);

    /// <summary>
    /// Cancelled by StopAsync and Dispose; it ends the wait loop and stops EnsureWaitLoop from
    /// starting one.
    /// </summary>
    private readonly CancellationTokenSource _stopping = new CancellationTokenSource();

    /// <summary>
    /// Time gate for the user pass, pushed forward after a failed pass or after recovery deferred
    /// some recordings.
    /// </summary>
    private DateTimeOffset _nextPassNotBefore = DateTimeOffset.MinValue;

    /// <summary>
    /// Zero until the first EnsureWaitLoop call swaps it to one, so at most one wait loop task is
    /// ever started.
    /// </summary>
    private int _waitLoopStarted;

    private Task? _waitLoop;

    private IDisposable? _authSubscription;

    // Recent 'Running' rows skipped at startup, with the UpdatedAtUtc seen then;
    // re-checked once they have gone stale.
    private readonly ConcurrentDictionary<Guid, DateTime> _recentRunning = new();

    /// <summary>
    /// Backoff gate for RecheckRecentRunningRowsAsync, set after a failed re-check.
    /// </summary>
    private DateTimeOffset _nextRecheckNotBefore = DateTimeOffset.MinValue;

    /// <summary>
    /// Fallback start time when ProcessStartedAtUtc is null.
    /// </summary>
    private readonly DateTime _constructedAtUtc;

    public string Name => "Finalization Orphan Sweep";

    public StartupStages Stage => StartupStages.Background;

    public int Priority => 10;

    /// <summary>
    /// Wake interval used when no signal arrives, so a pass blocked by a closed gate, a missing
    /// user or a backoff is retried without any event.
    /// </summary>
    internal TimeSpan UserPollInterval { get; init; } = TimeSpan.FromSeconds(15.0);

    internal TimeSpan FailedPassBackoff { get; init; } = TimeSpan.FromMinutes(5.0);

    internal TimeSpan DeferredPassInterval { get; init; } = TimeSpan.FromMinutes(1.0);

    /// <summary>
    /// Cut-off for recent Running rows at reconciliation: only rows last updated before this time
    /// are remembered for a re-check, and later ones are left alone.
    /// </summary>
    internal DateTime? ProcessStartedAtUtc { get; init; } = AgentProcessIdentity.ProcessStartedAtUtc;

    public FinalizationOrphanSweep(
        IDbContextFactory<VelveNo.WindowsApp.Data.LocalDbContext> dbContextFactory,
        IFinalizationJournal journal,
        IRecordingsDirectoryScanner scanner,
        IJournaledFinalizationRunner runner,
        IConfigFacade configFacade,
        IDatabaseGate databaseGate,
        IClock clock,
        IOptions<VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.DataSyncOptions> options,
        ILogger<FinalizationOrphanSweep> logger,
        InterruptedRecordingRecovery recovery,
        IUserContext userContext,
        ISyncOwner syncOwner,
        IEventBus? eventBus = null,
        IIdentityContext? identity = null,
        IForeignRecordingRelease? foreignRelease = null)
    {
        // Required dependencies are null-checked here; the event bus, identity context and foreign
        // release are optional and stay null when not supplied.
        this._dbContextFactory = dbContextFactory ?? throw new ArgumentNullException("dbContextFactory");
        this._journal = journal ?? throw new ArgumentNullException("journal");
        this._scanner = scanner ?? throw new ArgumentNullException("scanner");
        this._runner = runner ?? throw new ArgumentNullException("runner");
        this._configFacade = configFacade ?? throw new ArgumentNullException("configFacade");
        this._databaseGate = databaseGate ?? throw new ArgumentNullException("databaseGate");
        this._clock = clock ?? throw new ArgumentNullException("clock");
        // Both a null options wrapper and a null Value end up throwing for "options".
        VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.DataSyncOptions? dataSyncOptions = options?.Value;
        if (dataSyncOptions == null)
        {
            throw new ArgumentNullException("options");
        }

        this._options = dataSyncOptions;
        this._logger = logger ?? throw new ArgumentNullException("logger");
        this._recovery = recovery ?? throw new ArgumentNullException("recovery");
        this._userContext = userContext ?? throw new ArgumentNullException("userContext");
        this._syncOwner = syncOwner ?? throw new ArgumentNullException("syncOwner");
        this._eventBus = eventBus;
        this._identity = identity;
        this._foreignRelease = foreignRelease;
        // Captured once, so the fallback cut-off is the construction time rather than the time of
        // any later call.
        this._constructedAtUtc = this._clock.UtcNow.UtcDateTime;
    }

    /// <summary>
    /// Cancels the stopping token first so the loop leaves its wait, then waits for the loop within
    /// the caller's token; any exception from the loop or from that wait is swallowed.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        this._stopping.Cancel();
        Task? waitLoop = this._waitLoop;
        if (waitLoop != null)
        {
            try
            {
                await waitLoop.WaitAsync(ct);
            }
            catch (Exception)
            {
            }
        }
    }

    public void Dispose()
    {
        // Stops the loop and detaches both the bus subscription and the identity handler.
        this._stopping.Cancel();
        this._authSubscription?.Dispose();
        if (this._identity != null)
        {
            this._identity.IdentityChanged -= this.OnIdentityChanged;
        }
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // The null check on the subscription keeps a repeated StartAsync from subscribing twice;
        // the identity handler is attached only in the same branch.
        if (this._authSubscription == null && this._eventBus != null)
        {
            this._authSubscription = this._eventBus.Subscribe<UserAuthenticatedEvent>(delegate (UserAuthenticatedEvent _, CancellationToken _)
            {
                this.SignalUserChanged();
                return Task.CompletedTask;
            });
            if (this._identity != null)
            {
                this._identity.IdentityChanged += this.OnIdentityChanged;
            }
        }

        // With the gate closed, reconciliation is skipped and _reconciled stays false, so the
        // first user pass that finds the gate Ready reconciles first.
        if (this._databaseGate.Snapshot.State != DatabaseGateState.Ready)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, "[OrphanSweep] Database gate is {State}, skipping reconciliation for now (the user pass retries once it opens)", this._databaseGate.Snapshot.State);
            // Starts the wait loop even on this early exit, so the poll interval keeps retrying
            // until the gate opens.
            this.SignalUserChanged();
            return;
        }
        else
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(FinalizationOrphanSweep.SweepTimeBudget);

            try
            {
                // Only a timeout of the budget is logged as such; cancellation by the caller
                // escapes the filter and propagates from StartAsync.
                await this.ReconcileJournalAsync(timeoutCts.Token);
                this._reconciled = true;
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, "[OrphanSweep] Reconciliation exceeded its {Budget}s time budget, stopping early", FinalizationOrphanSweep.SweepTimeBudget.TotalSeconds);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and startup carries on; _reconciled remains false,
                // so the user pass retries reconciliation.
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(this._logger, ex, "[OrphanSweep] Reconciliation failed unexpectedly");
            }
        }

        // Wakes the loop at once, so a user already signed in gets the pass without waiting a poll
        // interval.
        this.SignalUserChanged();
    }

    private void OnIdentityChanged(object? sender, EventArgs e)
    {
        this.SignalUserChanged();
    }

    /// <summary>
    /// Releases only when the count is zero; the catches cover two callers racing past that check
    /// and a semaphore already disposed.
    /// </summary>
    private void SignalUserChanged()
    {
        try
        {
            if (this._userSignal.CurrentCount == 0)
            {
                this._userSignal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
        }

        // Called on every signal; after the first call it only does the Interlocked check.
        this.EnsureWaitLoop();
    }

    private void EnsureWaitLoop()
    {
        // Exchange returns the previous value, so only the first caller sees zero and goes on to
        // start the loop.
        if (this._stopping.IsCancellationRequested || Interlocked.Exchange(ref this._waitLoopStarted, 1) != 0)
        {
            return;
        }

        // Runs on the thread pool, so the caller (StartAsync or an event handler) does not wait
        // for the loop.
        this._waitLoop = Task.Run(() => this.WaitForUserLoopAsync(this._stopping.Token));
    }

    private async Task WaitForUserLoopAsync(CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                // Returns on a signal or after UserPollInterval; the timeout result is ignored
                // because both cases lead to the same work.
                await this._userSignal.WaitAsync(this.UserPollInterval, stopping);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // The result is ignored; an incomplete pass is simply tried again on the next wake.
            await this.TryRunUserPassAsync(stopping);
            await this.RecheckRecentRunningRowsAsync(stopping);
        }
    }

    // Re-examines only Running rows this process skipped at startup as possibly
    // still in flight, once they have gone stale without being updated.
    internal async Task RecheckRecentRunningRowsAsync(CancellationToken ct)
    {
        // Returns at once when nothing is remembered or a failed re-check is still backing off.
        if (!this._recentRunning.IsEmpty && !(this._clock.UtcNow < this._nextRecheckNotBefore))
        {
            DateTime staleBefore = this._clock.UtcNow.UtcDateTime - RunningStaleThreshold;
            // A remembered row becomes a candidate once its seen UpdatedAtUtc is at least
            // RunningStaleThreshold old: with the 10-minute threshold, a row seen updated 9
            // minutes ago waits, and at 10 minutes it qualifies.
            var candidates = this._recentRunning.Where(kv => kv.Value <= staleBefore).ToList();
            // Candidates wait in the dictionary while the gate is not Ready.
            if (candidates.Count != 0 && this._databaseGate.Snapshot.State == DatabaseGateState.Ready)
            {
                try
                {
                    // If cancelled while waiting, the lock was never taken, so the method returns
                    // before the finally that releases it.
                    await this._passLock.WaitAsync(ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                try
                {
                    await using LocalDbContext db = await this._dbContextFactory.CreateDbContextAsync(ct);
                    foreach (var (matchGuid, seenUpdatedAtUtc) in candidates)
                    {
                        // Read without tracking and projected to the three fields needed, since
                        // the row is only inspected here.
                        var row = await db.MatchFinalizations
                            .AsNoTracking()
                            .Where(f => f.MatchGuid == matchGuid)
                            .Select(f => new
                            {
                                f.Status,
                                f.UpdatedAtUtc,
                                f.AttemptCount,
                            })
                            .FirstOrDefaultAsync(ct);

                        // The row is gone, no longer Running, or was updated since
                        // it was noted: forget it.
                        if (row == null || row.Status != "Running" || row.UpdatedAtUtc != seenUpdatedAtUtc)
                        {
                            this._recentRunning.TryRemove(matchGuid, out _);
                            continue;
                        }

                        // The entry is removed only after reconciliation succeeds; if this throws,
                        // it stays remembered and is retried after FailedPassBackoff.
                        await this.ReconcileStaleRunningRowAsync(matchGuid, row.AttemptCount, ct);
                        this._recentRunning.TryRemove(matchGuid, out _);
                        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "[OrphanSweep] Running journal row {MatchGuid} (skipped at startup as possibly still in flight) went stale with nothing writing it - reconciled", matchGuid);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogError(this._logger, ex, "[OrphanSweep] Re-checking Running journal rows failed; retrying in {Backoff}", this.FailedPassBackoff);
                    // Only a failure sets the backoff; cancellation by shutdown leaves the gate
                    // unchanged.
                    this._nextRecheckNotBefore = this._clock.UtcNow + this.FailedPassBackoff;
                }
                finally
                {
                    // Taken only once the wait succeeded, so each release here matches one
                    // acquisition.
                    this._passLock.Release();
                }
            }
        }
    }

    /// <summary>
    /// The cap is FinalizeMaxRetryCount + 1 attempts (first attempt plus retries): with
    /// FinalizeMaxRetryCount 3, an AttemptCount of 4 is marked terminal and 3 is enqueued again.
    /// </summary>
    private async Task ReconcileStaleRunningRowAsync(Guid matchGuid, int attemptCount, CancellationToken ct)
    {
        // A crash left the entry Running: it has exhausted its attempt cap the
        // same way a genuinely failed attempt would, or it waits for a retry.
        if (attemptCount >= this._options.FinalizeMaxRetryCount + 1)
        {
            await this._runner.MarkTerminalCapExhaustedAsync(matchGuid, ct);
        }
        else
        {
            await this._runner.EnqueueRetryIfNotActiveAsync(matchGuid, ct);
        }
    }

    /// <summary>
    /// Returns true when the current user's pass has completed, now or earlier, and false when it
    /// could not run or must run again. The whole pass holds _passLock.
    /// </summary>
    internal async Task<bool> TryRunUserPassAsync(CancellationToken ct)
    {
        try
        {
            await this._passLock.WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return false;
        }

        bool result;
        try
        {
            string? userId = this._userContext.UserId;
            if (string.IsNullOrEmpty(userId))
            {
                // No signed-in user: nothing to do yet, and no backoff is set.
                result = false;
            }
            else if (string.Equals(userId, this._completedForUserId, StringComparison.Ordinal))
            {
                result = true;
            }
            else if (this._databaseGate.Snapshot.State != DatabaseGateState.Ready || this._clock.UtcNow < this._nextPassNotBefore)
            {
                // Neither a closed gate nor an active backoff sets a new backoff; the next wake
                // checks again.
                result = false;
            }
            else
            {
                if (!this._reconciled)
                {
                    using CancellationTokenSource budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    budget.CancelAfter(FinalizationOrphanSweep.SweepTimeBudget);
                    // Unlike StartAsync, a budget timeout here is not filtered out, so it reaches
                    // the general catch, is logged as a failure and backs the pass off by
                    // FailedPassBackoff.
                    await this.ReconcileJournalAsync(budget.Token);
                    this._reconciled = true;
                }

                // A missing owner fails the pass without a backoff, so it is retried on the next
                // wake.
                SyncOwner? startupOwner = await this._syncOwner.GetCurrentAsync(ct);
                if (startupOwner == null)
                {
                    result = false;
                }
                else
                {
                    VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports.EffectiveStorageConfig storage = await this._configFacade.GetStorageConfigAsync(ct);
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "[OrphanSweep] Settings known for local user {LocalUserId}: recovering recordings in {Dir}", startupOwner.LocalUserId, storage.RecordingsPath);
                    // Recovery, foreign release and sweep run in this order; the sweep then reads
                    // MatchFiles and the journal afresh from a new context.
                    InterruptedRecordingRecovery.Outcome recovery = await this._recovery.RecoverAsync(storage.RecordingsPath, ct);
                    await this.ReleaseForeignAdoptionsAsync(startupOwner.LocalUserId, ct);
                    using (CancellationTokenSource reconcileBudget = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        reconcileBudget.CancelAfter(FinalizationOrphanSweep.SweepTimeBudget);
                        try
                        {
                            // A sweep timeout is only logged; the pass can still be marked
                            // complete below, leaving unvisited files to a later run.
                            await this.RunSweepAsync(storage.RecordingsPath, reconcileBudget.Token);
                        }
                        catch (OperationCanceledException) when (reconcileBudget.IsCancellationRequested && !ct.IsCancellationRequested)
                        {
                            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, "[OrphanSweep] Sweep exceeded its {Budget}s time budget, stopping early", FinalizationOrphanSweep.SweepTimeBudget.TotalSeconds);
                        }
                    }
                    // Interrupted recordings whose recovery was deferred are retried on a
                    // short cadence; the pass is only complete once none remain.
                    if (recovery.Deferred > 0)
                    {
                        // For example, with two deferred recordings the next pass starts no sooner
                        // than DeferredPassInterval later, even if 15-second polls or signals wake
                        // the loop earlier.
                        this._nextPassNotBefore = this._clock.UtcNow + this.DeferredPassInterval;
                        result = false;
                    }
                    else
                    {
                        // Marking completion per user id means a later sign-in of a different user
                        // runs a fresh pass.
                        this._completedForUserId = userId;
                        result = true;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown cancellation ends the pass quietly without a backoff.
            result = false;
        }
        catch (Exception ex)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(this._logger, ex, "[OrphanSweep] Recovery pass failed unexpectedly; retrying in {Backoff}", this.FailedPassBackoff);
            // Covers failures from any step of the pass, including a reconciliation budget
            // timeout.
            this._nextPassNotBefore = this._clock.UtcNow + this.FailedPassBackoff;
            result = false;
        }
        finally
        {
            this._passLock.Release();
        }

        return result;
    }

    // Every start, unauthenticated included: leftover finalization journal rows
    // are durable state independent of which user is signed in.
    private async Task ReconcileJournalAsync(CancellationToken ct)
    {
        // Running and Failed rows are loaded in one query before any of them is handled.
        await using LocalDbContext db = await this._dbContextFactory.CreateDbContextAsync(ct);
        DateTime now = this._clock.UtcNow.UtcDateTime;
        // A Running row last updated at or before this instant counts as stale.
        DateTime staleBefore = now - RunningStaleThreshold;

        var rows = await db.MatchFinalizations
            .Where(f => f.Status == "Running" || f.Status == "Failed")
            .ToListAsync(ct);

        int reconciled = 0;
        foreach (var row in rows)
        {
            // A budget expiry between rows stops the loop without throwing; cancellation inside an
            // awaited call throws instead.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            // The failure code is stored as text and compared with the enum member's name.
            bool completedFailure = row.FailureCode == FinalizationFailureCode.NoFinalPath.ToString();
            bool capExhausted = row.AttemptCount >= this._options.FinalizeMaxRetryCount + 1;

            // Running rows fall into three cases: stale rows are reconciled now; recent rows last
            // updated before this process started are remembered for a re-check; rows updated
            // since then are left alone.
            if (row.Status == "Running")
            {
                // Leave a recent one alone: the worker may genuinely be in flight.
                if (row.UpdatedAtUtc <= staleBefore)
                {
                    // Dropped from the remembered set because it is being handled now.
                    this._recentRunning.TryRemove(row.MatchGuid, out _);
                    await this.ReconcileStaleRunningRowAsync(row.MatchGuid, row.AttemptCount, ct);
                    reconciled++;
                }
                else if (row.UpdatedAtUtc < (this.ProcessStartedAtUtc ?? this._constructedAtUtc))
                {
                    // Skipped at startup only because it was recent - keep a copy so it
                    // is re-examined once it has gone stale.
                    this._recentRunning[row.MatchGuid] = row.UpdatedAtUtc;
                }
            }
            else if (completedFailure || capExhausted)
            {
                // A failure without a final path, or one past the attempt cap, is
                // not retried.
                await this._runner.MarkTerminalCapExhaustedAsync(row.MatchGuid, ct);
                // Only reconciled rows are counted; remembered or skipped Running rows do not add
                // to the log count.
                reconciled++;
            }
            else
            {
                // The boolean result is ignored; an already active outbox entry just means no
                // second one is enqueued.
                await this._runner.EnqueueRetryIfNotActiveAsync(row.MatchGuid, ct);
                reconciled++;
            }
        }

        if (reconciled > 0)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "[OrphanSweep] Reconciled {Count} non-terminal journal row(s) at startup", reconciled);
        }
    }

    /// <summary>
    /// Optional step: a failure other than shutdown cancellation is logged and swallowed so the
    /// sweep still runs.
    /// </summary>
    private async Task ReleaseForeignAdoptionsAsync(int localUserId, CancellationToken ct)
    {
        if (this._foreignRelease == null) return;
        try
        {
            await this._foreignRelease.ReleaseAsync(localUserId, ct);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, ex, "[OrphanSweep] Releasing adopted files VelveNo did not record failed; tried again on the next start");
        }
    }

    private async Task RunSweepAsync(string recordingsDir, CancellationToken ct)
    {
        // An empty folder only logs at debug level and opens no context.
        IReadOnlyList<RecordingFileInfo> onDisk = await this._scanner.EnumerateMp4FilesAsync(recordingsDir, ct);
        if (onDisk.Count != 0)
        {
            await using LocalDbContext db = await this._dbContextFactory.CreateDbContextAsync(ct);

            // Raw file paths already tracked, compared case-insensitively so differing case does
            // not make a tracked file look orphaned.
            HashSet<string> tracked = new HashSet<string>(
                await db.MatchFiles
                    .Where(f => f.Role == "raw")
                    .Select(f => f.LocalPath)
                    .ToListAsync(ct),
                StringComparer.OrdinalIgnoreCase);

            // Paths any finalization still references: a journal row's video, a live
            // recording's published output, and the final path recorded in the
            // context of any row that has not failed terminally.
            HashSet<string> referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every journal row is read, whatever its status, because each may still reference a
            // file.
            var journalRows = await db.MatchFinalizations
                .Select(f => new { f.VideoPath, f.ContextJson, f.Status, f.RecordingJson })
                .ToListAsync(ct);
            foreach (var row in journalRows)
            {
                // A row's video path is protected whatever its status, even TerminalFailed, since
                // it is added before that check.
                if (!string.IsNullOrWhiteSpace(row.VideoPath))
                {
                    referenced.Add(row.VideoPath!);
                }

                // A 'Recording' row's RecordingJson.FinalPath is the session's
                // published output; the session's active file must not be
                // mistaken for an orphan while the session is live.
                if (row.Status == "Recording")
                {
                    // A RecordingJson that does not parse yields null and protects nothing.
                    InProgressRecording? inProgress = InProgressRecording.TryParse(row.RecordingJson);
                    if (inProgress != null)
                    {
                        referenced.Add(inProgress.FinalPath);
                    }
                }

                // A terminally failed row's context path is not protected.
                if (row.Status == "TerminalFailed")
                {
                    continue;
                }

                // Only a non-blank string FinalPath from a JSON object is protected; see
                // ContextFinalPath.
                if (FinalizationOrphanSweep.ContextFinalPath(row.ContextJson) is string contextFinalPath)
                {
                    referenced.Add(contextFinalPath);
                }
            }

            // Match IDs known locally - an orphan whose "[matchGuid]" token is one
            // of these belongs to a real identified match rather than a scrap.
            // Adopt only a *unique* 8-char short ID - ToString("N")[..8]. A
            // collision means the 8 hex chars alone cannot identify one match:
            // treating the first arrival as its owner would bind an unrelated
            // file, so it counts as unmatched instead.
            Dictionary<string, Guid> knownMatchGuidsByShortId = Enumerable.ToDictionary(
                Enumerable.Where(
                    Enumerable.GroupBy(
                        await db.Matches
                            .Select(m => m.MatchGuid)
                            .ToListAsync(ct),
                        g => g.ToString("N").Substring(0, 8),
                        StringComparer.OrdinalIgnoreCase),
                    g => Enumerable.Count(g) == 1),
                g => g.Key,
                g => Enumerable.First(g),
                StringComparer.OrdinalIgnoreCase);

            // One timestamp is used for every file, so the still-writing check is consistent
            // across the scan.
            DateTimeOffset utcNow = this._clock.UtcNow;
            DateTime now = utcNow.UtcDateTime;
            int adopted = 0;
            int candidates = 0;
            // Counts files that are neither tied to a known match nor named like a recording; they
            // are never adopted.
            int leftForVelveNo = 0;

            foreach (var info in onDisk)
            {
                if (ct.IsCancellationRequested)
                {
                    break;
                }

                // Tracked and referenced paths are skipped, as are files written within
                // StillWritingGuard: one last written 4 minutes ago is skipped now and looked at
                // by a later sweep.
                string path = info.Path;
                if (tracked.Contains(path) ||
                    referenced.Contains(path) ||
                    (now - info.LastWriteTimeUtc) < StillWritingGuard)
                {
                    continue;
                }

                Guid? identifiedGuid = FinalizationOrphanSweep.ResolveMatchGuid(path, knownMatchGuidsByShortId);
                // A file tied to a known match is adopted even when its name does not pass
                // IsRecordingName.
                if (identifiedGuid == null &&
                    !VelveNo.WindowsApp.Core.Shared.Domain.RecordingFileGroups.IsRecordingName(Path.GetFileName(path)))
                {
                    // Neither tied to a known match nor named like a VelveNo recording.
                    leftForVelveNo++;
                    continue;
                }

                candidates++;

                if (adopted >= MaxAdoptionsPerRun)
                {
                    // Keep counting candidates even after the cap, so the log line
                    // still shows how much is waiting overall.
                    continue;
                }

                // An exception from adoption is not caught here; it ends the sweep and surfaces in
                // the user pass's error handling.
                await this.AdoptAsync(identifiedGuid, path, ct);
                adopted++;
            }

            if (leftForVelveNo > 0)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "[OrphanSweep] Left {Count} video(s) in {Dir} alone: VelveNo did not record them", leftForVelveNo, recordingsDir);
            }

            // More candidates than adoptions means the cap was reached; the remainder is reported
            // for a later run.
            if (candidates > adopted)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(this._logger, "[OrphanSweep] Adopted {Adopted}/{Candidates} orphan recording(s) this run (cap {Cap}); {Remaining} more will be picked up on a future startup", adopted, candidates, FinalizationOrphanSweep.MaxAdoptionsPerRun, candidates - adopted);
            }
            else if (adopted > 0)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, "[OrphanSweep] Adopted {Adopted} orphan recording(s)", adopted);
            }
        }
        else
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(this._logger, "[OrphanSweep] No .mp4 files found in {Dir}", recordingsDir);
        }
    }

    /// <summary>
    /// Returns the FinalPath string from a JSON object, or null for blank input, invalid JSON, a
    /// non-object root, or a missing, non-string or blank property.
    /// </summary>
    private static string? ContextFinalPath(string? contextJson)
    {
        if (string.IsNullOrWhiteSpace(contextJson))
        {
            return null;
        }

        try
        {
            using JsonDocument document = JsonDocument.Parse(contextJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("FinalPath", out JsonElement path) ||
                path.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(path.GetString()))
            {
                return null;
            }

            return path.GetString();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Splits the file name without its extension on underscores and returns the first 8-character
    /// part found in the map, case-insensitively: "clip_1a2b3c4d_x.mp4" gives parts "clip",
    /// "1a2b3c4d" and "x", and only the middle one is looked up. Short IDs shared by two matches
    /// were left out of the map, so such a file resolves to null.
    /// </summary>
    private static Guid? ResolveMatchGuid(string path, IReadOnlyDictionary<string, Guid> knownMatchGuidsByShortId)
    {
        string fileName = Path.GetFileNameWithoutExtension(path);
        foreach (string part in fileName.Split('_'))
        {
            if (part.Length == 8 && knownMatchGuidsByShortId.TryGetValue(part, out Guid guid))
            {
                return guid;
            }
        }

        return null;
    }

    /// <summary>
    /// An identified file is journaled under its match's GUID; an unidentified one gets a fresh
    /// GUID. The file is journaled before the retry is enqueued, and an already active outbox entry
    /// is only logged.
    /// </summary>
    private async Task AdoptAsync(Guid? identifiedGuid, string path, CancellationToken ct)
    {
        Guid matchGuid = identifiedGuid ?? Guid.NewGuid();
        await this._journal.AdoptOrphanAsync(matchGuid, Guid.Empty, Guid.Empty, path, ct);
        if (!await this._runner.EnqueueRetryIfNotActiveAsync(matchGuid, ct))
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(this._logger, "[OrphanSweep] Active finalize outbox entry already exists for adopted match {MatchGuid}, skipping enqueue", matchGuid);
        }

        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(this._logger, identifiedGuid.HasValue ? "[OrphanSweep] Adopted identified orphan {MatchGuid}: {Path}" : "[OrphanSweep] Adopted unidentified orphan as unknown match {MatchGuid}: {Path}", matchGuid, path);
    }
}
