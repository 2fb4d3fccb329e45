using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Auth.Application;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Http;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.BackgroundServices;

/// <summary>
/// Background worker that processes the outbox and sends pending entries to the server.
/// Uses scoped services to access the repository and respects the database and agent gates.
/// Processing is also triggered immediately when the agent gate opens.
/// </summary>
public sealed class OutboxWorker : IStartupParticipant
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IAgentGate _agentGate;
    private readonly IDatabaseGate _databaseGate;
    private readonly IConfigFacade _configFacade;
    private readonly ICurrentUserService _currentUser;
    private readonly ISyncOwner _syncOwner;
    private readonly IUploadPacer? _uploadPacer;
    private readonly IEventBus? _eventBus;
    private readonly List<IDisposable> _busSubscriptions = new();
    private readonly ILogger<OutboxWorker> _logger;
    private readonly TimeSpan _defaultPollInterval;
    private readonly string _leaseOwner;
    private CancellationTokenSource? _stoppingCts;
    private Task? _executeTask;
    private CancellationToken _stoppingToken;
    // Re-check flag for the processing lock. A trigger that loses the semaphore race leaves a note
    // here; the lock holder re-checks after releasing and processes again as long as the note keeps
    // reappearing, so a trigger is never dropped just because another pass was running.
    private int _pendingTriggerAfterRelease;
    // Hard cap on entries claimed per pass, so one sweep cannot run away.
    internal const int MaxEntriesPerPass = 10;

    // A previous agent process can die with rows still InProgress. Those rows carry a
    // machine-and-process LeaseOwner nobody in this process recognises, so without an explicit
    // reclaim every one of them waits out its lease. One pass at startup releases them.
    private bool _deadProcessLeasesReleased;

    // An entry that exhausted its retries would otherwise stay failed and unsent. The background
    // sweep moves those back to pending. The caps and the cadence bound how much work one sweep does.
    internal const int MaxReplansPerSweep = 50;
    internal const int MaxUploadRecoveriesPerSweep = 50;

    private readonly TimeSpan _replanSweepInterval;

    private readonly TimeSpan _replanFailedAfter;

    private readonly TimeSpan _pruneSucceededAfter;

    // Next sweep time. First sweep is immediate.
    private DateTime _nextReplanSweepUtc = DateTime.MinValue;

    public string Name => "Outbox Worker";
    public StartupStages Stage => StartupStages.Background;
    public int Priority => 0;

    // Prevents concurrent processing when the poll loop and a gate- or event-triggered pass overlap.
    private readonly SemaphoreSlim _processingLock = new(1, 1);

    public OutboxWorker(
        IServiceScopeFactory scopeFactory,
        IAgentGate agentGate,
        IDatabaseGate databaseGate,
        IConfigFacade configFacade,
        ICurrentUserService currentUser,
        ISyncOwner syncOwner,
        ILogger<OutboxWorker> logger,
        IOptions<DataSyncOptions> options,
        IUploadPacer? uploadPacer = null,
        IEventBus? eventBus = null)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _agentGate = agentGate ?? throw new ArgumentNullException(nameof(agentGate));
        _databaseGate = databaseGate ?? throw new ArgumentNullException(nameof(databaseGate));
        _configFacade = configFacade ?? throw new ArgumentNullException(nameof(configFacade));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _syncOwner = syncOwner ?? throw new ArgumentNullException(nameof(syncOwner));
        _uploadPacer = uploadPacer;
        _eventBus = eventBus;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        if (options?.Value is not { } effectiveOptions) { throw new ArgumentNullException(nameof(options)); }

        // Every configured value is clamped to at least 1 unit. A zero or negative setting becomes
        // 1 second, 1 minute or 1 day rather than a busy loop or an instant sweep.
        _defaultPollInterval = TimeSpan.FromSeconds(Math.Max(1, effectiveOptions.WorkerPollIntervalSeconds));
        _replanSweepInterval = TimeSpan.FromMinutes(Math.Max(1, effectiveOptions.ReplanSweepIntervalMinutes));
        _replanFailedAfter = TimeSpan.FromMinutes(Math.Max(1, effectiveOptions.ReplanFailedAfterMinutes));
        _pruneSucceededAfter = TimeSpan.FromDays(Math.Max(1, effectiveOptions.PruneSucceededAfterDays));
        // The lease owner is unique per machine and process, which lets a restarted agent tell its
        // own leases from those of a dead predecessor.
        _leaseOwner = $"{Environment.MachineName}_{Environment.ProcessId}";

        _logger.LogInformation(
            "OutboxWorker constructor called (EnableBackgroundWorker={Enabled}, PollInterval={Interval}s)",
            effectiveOptions.EnableBackgroundWorker,
            effectiveOptions.WorkerPollIntervalSeconds);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _stoppingCts = new CancellationTokenSource();
        // The loop runs without being awaited, so StartAsync returns at once and does not hold up
        // startup.
        _executeTask = ExecuteAsync(_stoppingCts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_executeTask != null)
        {
            try
            {
                _stoppingCts?.Cancel();
            }
            finally
            {
                // StopAsync waits for the loop to finish or for the host's stop token, whichever
                // comes first, so a stuck pass cannot block shutdown past the host timeout.
                await Task.WhenAny(_executeTask, Task.Delay(Timeout.Infinite, cancellationToken));
            }
        }
    }

    private async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stoppingToken = stoppingToken;
        _logger.LogInformation(
            "OutboxWorker started (LeaseOwner: {LeaseOwner}, DefaultPollInterval: {PollInterval}s)",
            _leaseOwner,
            _defaultPollInterval.TotalSeconds);

        // Subscribe to gate state changes to trigger immediate processing
        _agentGate.StateChanged += OnAgentGateStateChanged;

        // Subscribe to the bus so uploads resume the moment a scan ends and a manual sync request
        // is served right away, rather than waiting out the next poll interval.
        if (_eventBus != null)
        {
            _busSubscriptions.Add(_eventBus.Subscribe<UploadHoldChanged>(OnUploadHoldChangedAsync));
            _busSubscriptions.Add(_eventBus.Subscribe<SyncNowRequested>(OnSyncNowRequestedAsync));
        }

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var dbSnapshot = _databaseGate.Snapshot;
                    if (dbSnapshot.State != DatabaseGateState.Ready)
                    {
                        _logger.LogDebug("OutboxWorker: Database gate is {State} ({Category}), skipping outbox processing",
                            dbSnapshot.State, dbSnapshot.FailureCategory?.ToString() ?? "(none)");
                        await Task.Delay(_defaultPollInterval, stoppingToken);
                        continue;
                    }

                    if (!_agentGate.IsOpen)
                    {
                        _logger.LogDebug(
                            "OutboxWorker: Agent gate closed (AuthOk={AuthOk}, UpdateOk={UpdateOk}, EntitlementsOk={EntitlementsOk}), skipping outbox processing",
                            _agentGate.AuthOk,
                            _agentGate.UpdateOk,
                            _agentGate.HasValidEntitlements);
                        await Task.Delay(_defaultPollInterval, stoppingToken);
                        continue;
                    }

                    var settings = await GetNetworkSettingsAsync(stoppingToken);
                    _logger.LogTrace(
                        "OutboxWorker: Network settings - SyncEnabled={SyncEnabled}, SyncFrequency={SyncFrequency}",
                        settings?.SyncEnabled ?? false,
                        settings?.SyncFrequency ?? "(null)");

                    // The sync toggle pauses file uploads only; all other entries are still processed
                    // while the gates are open.
                    var uploadsEnabled = settings?.SyncEnabled ?? false;
                    if (!uploadsEnabled)
                    {
                        _logger.LogDebug("OutboxWorker: uploads paused (SyncEnabled=false); processing non-upload entries only");
                    }
                    else if (await UploadsHeldAsync(stoppingToken))
                    {
                        // The upload pacer holds file uploads while a scan is running; other entries
                        // still flow.
                        uploadsEnabled = false;
                        _logger.LogDebug("OutboxWorker: uploads held while a match records; processing non-upload entries only");
                    }

                    // A zero timeout means the poll never waits behind a triggered pass. If the
                    // lock is held, this tick is skipped and the holder drains any pending note.
                    if (await _processingLock.WaitAsync(0, stoppingToken))
                    {
                        try
                        {
                            await ProcessPendingEntriesAsync(uploadsEnabled, stoppingToken);
                        }
                        finally
                        {
                            _processingLock.Release();
                        }
                        // The drain runs after Release, since it has to take the lock again
                        // itself.
                        await DrainPendingTriggerAsync(stoppingToken);
                    }
                    else
                    {
                        _logger.LogDebug("OutboxWorker: poll-triggered processing skipped - gate-triggered processing already in progress");
                    }

                    var pollInterval = GetPollInterval(settings?.SyncFrequency);
                    _logger.LogTrace(
                        "OutboxWorker: Next poll in {PollInterval}s (frequency={Frequency})",
                        pollInterval.TotalSeconds,
                        settings?.SyncFrequency ?? "(null)");

                    await Task.Delay(pollInterval, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error in OutboxWorker loop");
                    // A fixed 30-second back-off after an unexpected error. Cancellation during
                    // this delay is caught by the outer handler.
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown during the error back-off.
        }
        finally
        {
            _agentGate.StateChanged -= OnAgentGateStateChanged;
            foreach (var subscription in _busSubscriptions)
            {
                subscription.Dispose();
            }
            _busSubscriptions.Clear();
        }

        _logger.LogInformation("OutboxWorker stopped");
    }

    /// <summary>
    /// Processes up to MaxEntriesPerPass pending outbox entries of the owning local user. The owner
    /// is resolved once per pass and every entry is filtered to it; no owner means nothing is claimed.
    /// Entries are dispatched one at a time, each wrapped in its own try/catch so a failure on one
    /// entry never aborts the sweep. Opens its own DI scope, and the dead-process lease release runs
    /// once before the first claim.
    /// </summary>
    private async Task ProcessPendingEntriesAsync(bool includeFileUploads, CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var outboxRepository = scope.ServiceProvider.GetRequiredService<IOutboxRepository>();
        var entryHandler = scope.ServiceProvider.GetRequiredService<IOutboxEntryHandler>();

        await ReleaseDeadProcessLeasesOnceAsync(outboxRepository, ct);
        await PruneSucceededIfDueAsync(outboxRepository, ct);

        // The whole pass runs as its owner: only that user's rows are claimed.
        // No owner means no local identity to scope to, so the pass claims nothing.
        var owner = await _syncOwner.GetCurrentAsync(ct);
        if (owner is null)
        {
            _logger.LogDebug("OutboxWorker: no signed-in local user resolved; claiming nothing this pass");
            return;
        }

        // Failed entries are replanned before this pass claims work, so an idle queue still recovers.
        await ReplanFailedEntriesIfDueAsync(
            outboxRepository,
            scope.ServiceProvider.GetService<ISyncPlanner>(),
            owner.LocalUserId,
            ct);

        var processed = 0;

        while (processed < MaxEntriesPerPass && !ct.IsCancellationRequested)
        {
            // The gates may have closed while the pass was running; claim no further entries then.
            if (processed > 0 && !await ShouldProcessNowAsync(ct))
            {
                _logger.LogDebug("OutboxWorker: gates closed mid-pass, claiming no further entries");
                break;
            }

            // User handoff fence: if the owner changed mid-pass, no further entry is claimed.
            if (processed > 0)
            {
                // If the owner now resolves to null, this comparison is unequal, so a sign-out
                // mid-pass also stops the pass.
                var currentOwnerId = (await _syncOwner.GetCurrentAsync(ct))?.LocalUserId;
                if (currentOwnerId != owner.LocalUserId)
                {
                    _logger.LogDebug("OutboxWorker: signed-in user changed mid-pass, claiming no further entries");
                    break;
                }
            }

            // A scan can start mid-pass; file uploads are then left out of the rest of this pass.
            if (includeFileUploads && _uploadPacer?.Current.IsHeld == true)
            {
                includeFileUploads = false;
            }

            // One entry per query, so the gate, owner and scan-hold checks above run again before
            // each further claim. The pass is therefore capped at MaxEntriesPerPass queries, e.g.
            // 10 round trips for 10 entries.
            var batch = await outboxRepository.GetPendingAsync(1, includeFileUploads, owner.LocalUserId, ct);
            if (batch.Count == 0)
            {
                // The drain log is only written when uploads were included, because an empty
                // result without uploads says nothing about held uploads.
                if (!includeFileUploads) break;

                // Uploads were allowed and nothing is left: the uploads held during a scan have drained.
                LogUploadDrainFinished();
                break;
            }

            var handoffMidBatch = false;

            // Sequential on purpose: each entry is awaited in full before the next one is dispatched.
            foreach (var entry in batch)
            {
                processed++;
                // The flag is ORed across the batch, so one identity change is enough to stop
                // further claims even if later entries in the same batch succeed.
                handoffMidBatch |= await HandleEntryAsync(outboxRepository, entryHandler, entry, owner, ct);
            }

            if (handoffMidBatch)
            {
                _logger.LogInformation("OutboxWorker: the signed-in account changed mid-pass; claiming no further entries");
                break;
            }
        }

        if (processed == 0)
        {
            _logger.LogTrace("OutboxWorker: No pending entries to process");
        }
        else
        {
            _logger.LogInformation("OutboxWorker: Processed {Count} outbox entries", processed);
        }
    }

    /// <summary>
    /// One-shot recovery for leases a previous agent process left behind. Runs inside the pass's
    /// own scope until it succeeds once; a failure is logged and retried on a later pass rather
    /// than blocking claims for the rest of the session.
    /// </summary>
    private async Task ReleaseDeadProcessLeasesOnceAsync(IOutboxRepository outboxRepository, CancellationToken ct)
    {
        // The flag is only set after a successful call, so a throwing release is retried on every
        // pass until it succeeds.
        if (_deadProcessLeasesReleased) return;

        try
        {
            var released = await outboxRepository.ReleaseLeasesOfDeadProcessesAsync(ct);
            // Set even when zero leases were released. An empty reclaim still counts as done for
            // this process.
            _deadProcessLeasesReleased = true;

            if (released > 0)
            {
                _logger.LogInformation(
                    "OutboxWorker: {Count} entr(ies) left in progress by a previous agent process are claimable again",
                    released);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "OutboxWorker: could not release leases left by a previous agent process; retrying next pass");
        }
    }

    /// <summary>
    /// Runs the failed-entry sweep on its own cadence. First the bounded repository sweep moves
    /// exhausted failed entries back to pending. Then the planner queues uploads that were never
    /// queued at all. A sweep that fails is retried at the next interval.
    /// </summary>
    private async Task ReplanFailedEntriesIfDueAsync(
        IOutboxRepository outboxRepository,
        ISyncPlanner? syncPlanner,
        int ownerLocalUserId,
        CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        if (now < _nextReplanSweepUtc) return;

        // Advance before the work, so a slow or failing sweep does not retry on every pass.
        _nextReplanSweepUtc = now + _replanSweepInterval;

        try
        {
            var replanned = await outboxRepository.ReplanFailedAsync(
                _replanFailedAfter, MaxReplansPerSweep, ownerLocalUserId, ct);

            if (replanned > 0)
            {
                _logger.LogInformation(
                    "OutboxWorker: re-planned {Count} entr(ies) whose retry budget had run out",
                    replanned);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "OutboxWorker: re-plan sweep failed; retrying at the next interval");
        }

        if (syncPlanner is null) return;

        try
        {
            await syncPlanner.PlanStalledUploadsAsync(ownerLocalUserId, MaxUploadRecoveriesPerSweep, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "OutboxWorker: planning uploads that were never queued failed; retrying at the next interval");
        }
    }

    internal static readonly TimeSpan PruneInterval = TimeSpan.FromHours(24);

    // First prune fires immediately, matching the replan sweep.
    private DateTime _nextPruneUtc = DateTime.MinValue;

    /// <summary>
    /// Prunes succeeded entries once per PruneInterval; a failure is logged and retried at the next interval.
    /// </summary>
    private async Task PruneSucceededIfDueAsync(IOutboxRepository outboxRepository, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        if (now < _nextPruneUtc) return;
        // Advanced before the call, so a failing prune retries at most once per 24 hours.
        _nextPruneUtc = now + PruneInterval;

        try
        {
            await outboxRepository.PruneSucceededAsync(_pruneSucceededAfter, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "OutboxWorker: pruning succeeded entries failed; retrying tomorrow");
        }
    }


    /// <summary>
    /// Hands one entry to its handler and records any failure. Returns true when the request
    /// identity changed under the handler (RequestIdentityChangedException): the caller stops
    /// dispatching, since the remaining entries were claimed under an owner that just left.
    /// </summary>
    private async Task<bool> HandleEntryAsync(
        IOutboxRepository outboxRepository,
        IOutboxEntryHandler entryHandler,
        OutboxEntry entry,
        SyncOwner owner,
        CancellationToken ct)
    {
        _logger.LogDebug(
            "OutboxWorker: Processing outbox entry {EntryId} of type {Type}",
            entry.Id,
            entry.Type);

        // With no FirebaseUid no request identity is bound, and the handler runs under whatever
        // identity is ambient.
        using var identityScope = string.IsNullOrEmpty(owner.FirebaseUid)
            ? null
            : RequestIdentity.Bind(owner.FirebaseUid);

        try
        {
            await entryHandler.HandleAsync(entry, ct);
            return false;
        }
        catch (RequestIdentityChangedException ex)
        {
            _logger.LogInformation(
                "Outbox entry {EntryId} of type {Type} not sent: the signed-in account is not its owner's ({Reason})",
                entry.Id, entry.Type, ex.Message);
            await RecordFailureAsync(outboxRepository, entry, ex, ct);
            // The entry is still recorded as failed, so it is retried later through the normal
            // cooldown and is not lost.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to handle outbox entry {EntryId} of type {Type}", entry.Id, entry.Type);
            await RecordFailureAsync(outboxRepository, entry, ex, ct);
            return false;
        }
    }

    /// <summary>
    /// Marks an entry failed in the outbox so the claim query can apply its retry cooldown.
    /// </summary>
    private async Task RecordFailureAsync(IOutboxRepository outboxRepository, OutboxEntry entry, Exception ex, CancellationToken ct)
    {
        try
        {
            // Classify so the repository can tell which failures count toward the retry budget.
            var failureClass = OutboxFailureClassifier.Classify(ex);

            await outboxRepository.RecordFailureAsync(entry.Id, failureClass, ex.Message, ct);
        }
        catch (Exception updateEx)
        {
            _logger.LogError(updateEx, "Failed to update status for failed entry {EntryId}", entry.Id);
        }
    }

    /// <summary>
    /// Serves a trigger that lost the processing semaphore race. While the note is set, take the lock
    /// and process; if another pass took the lock in the meantime, put the note back for it to serve.
    /// Keeps serving while the note keeps reappearing.
    /// </summary>
    private async Task DrainPendingTriggerAsync(CancellationToken ct)
    {
        // The exchange reads and clears the note in one step, so two drainers cannot both serve
        // the same trigger.
        while (Interlocked.Exchange(ref _pendingTriggerAfterRelease, 0) == 1)
        {
            if (!await _processingLock.WaitAsync(0, ct))
            {
                // Another pass took the lock in that instant; leave the note for it.
                Interlocked.Exchange(ref _pendingTriggerAfterRelease, 1);
                return;
            }

            try
            {
                // Conditions may have closed while the trigger waited; the next poll picks up
                // later requests, so dropping a stale trigger is safe.
                if (!await ShouldProcessNowAsync(ct))
                {
                    _logger.LogDebug("OutboxWorker: drained trigger is stale (db gate / agent gate no longer permit processing), skipping");
                    // The continue still goes through finally, so the lock is released before the
                    // note is checked again.
                    continue;
                }

                _logger.LogDebug("OutboxWorker: draining gate-open trigger that arrived mid-poll");
                var includeFileUploads = await UploadsEnabledAsync(ct);
                await ProcessPendingEntriesAsync(includeFileUploads, ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "OutboxWorker: drained dispatch failed, re-arming trigger for retry");
                // The note is set again before rethrowing, so a later drain or poll retries the
                // trigger. The exception reaches the caller's catch.
                Interlocked.Exchange(ref _pendingTriggerAfterRelease, 1);
                throw;
            }
            finally
            {
                _processingLock.Release();
            }
        }
    }

    /// <summary>
    /// Releases entries held back because of failed authentication, so they are retried right away
    /// instead of after their backoff. Does nothing while the database gate is not ready.
    /// </summary>
    private async Task ReleaseAuthBlockedAsync(CancellationToken ct)
    {
        var state = _databaseGate.Snapshot.State;
        // Releasing entries would touch the outbox, so it waits for a ready database. A skipped
        // release leaves entries to their normal backoff.
        if (state != DatabaseGateState.Ready) return;

        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IOutboxRepository>()
                .ReleaseAuthBlockedAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "OutboxWorker: could not release entries waiting for auth; they retry after their backoff");
        }
    }

    /// <summary>
    /// Whether handler dispatch may proceed: database gate Ready and agent gate open. Shared by the
    /// claim loop, the drain and the triggered path so every entry into dispatch checks the same conditions.
    /// </summary>
    private async Task<bool> ShouldProcessNowAsync(CancellationToken ct)
    {
        if (_databaseGate.Snapshot.State != DatabaseGateState.Ready) return false;

        // Evaluate the gate live rather than a flag captured from an earlier StateChanged event.
        return _agentGate.IsOpen;
    }

    /// <summary>
    /// The uploads-enabled decision, same shape as the poll loop's: the sync toggle, then the scan hold.
    /// </summary>
    private async Task<bool> UploadsEnabledAsync(CancellationToken ct)
    {
        var enabled = (await GetNetworkSettingsAsync(ct))?.SyncEnabled ?? false;
        if (enabled) enabled = !await UploadsHeldAsync(ct);
        return enabled;
    }

    /// <summary>
    /// Whether the scan hold applies to this cycle: refreshes the pacer first, then reads its state.
    /// No pacer registered: never held.
    /// </summary>
    private async Task<bool> UploadsHeldAsync(CancellationToken ct)
    {
        if (_uploadPacer is null) return false;

        try
        {
            await _uploadPacer.RefreshAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "OutboxWorker: upload pacer refresh failed; using its current reading");
        }

        return _uploadPacer.Current.IsHeld;
    }

    private Task OnUploadHoldChangedAsync(UploadHoldChanged e, CancellationToken ct)
    {
        if (e.Held)
        {
            // A new scan: forget the previous drain mark and measure this one from its own end.
            Interlocked.Exchange(ref _uploadDrainSinceTicks, 0);
            return Task.CompletedTask;
        }

        // Marked before the work runs, so the drain time is measured from the end of the hold.
        Interlocked.Exchange(ref _uploadDrainSinceTicks, DateTime.UtcNow.Ticks);

        // Without this, uploads held during the scan would wait until the next poll interval.
        SafeVoid.Run(() => TriggerProcessingAsync("uploads released after a match", releaseAuthBlocked: false), _logger, nameof(OnUploadHoldChangedAsync));
        return Task.CompletedTask;
    }

    // When the last upload hold ended, in UTC ticks; 0 when no drain is being measured.
    private long _uploadDrainSinceTicks;

    private Task OnSyncNowRequestedAsync(SyncNowRequested e, CancellationToken ct)
    {
        SafeVoid.Run(() => TriggerProcessingAsync("Sync Now", releaseAuthBlocked: false), _logger, nameof(OnSyncNowRequestedAsync));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Logs how long the uploads held during a scan took to drain after the hold ended.
    /// </summary>
    private void LogUploadDrainFinished()
    {
        var since = Interlocked.Exchange(ref _uploadDrainSinceTicks, 0);
        // A zero value means no hold ended since the last log, so an ordinary empty queue logs
        // nothing.
        if (since == 0) return;

        // For example, with a mark 45 s old this logs "45 s".
        _logger.LogInformation("OutboxWorker: uploads queued during the match finished {Seconds:F0} s after it ended", TimeSpan.FromTicks(DateTime.UtcNow.Ticks - since).TotalSeconds);
    }

    /// <summary>
    /// Gets network settings from user-scoped settings, falling back to defaults.
    /// </summary>
    private async Task<NetworkSettings?> GetNetworkSettingsAsync(CancellationToken ct)
    {
        try
        {
            var user = _currentUser.CurrentUser;
            if (user is null)
            {
                _logger.LogInformation(
                    "OutboxWorker: No authenticated user, using default settings (SyncEnabled=true, SyncFrequency=realtime)");
                // A missing user, missing Network section or failed read all give the same
                // defaults, so uploads stay on at the default poll rate.
                return new NetworkSettings { SyncEnabled = true, SyncFrequency = "realtime" };
            }

            // Read the effective settings snapshot.
            var snapshot = await _configFacade.GetSnapshotAsync(ct);
            // Keys are matched case-insensitively, so the snapshot JSON can use any casing for
            // property names.
            var effectiveSettings = JsonSerializer.Deserialize<VelveNoAppSettings>(
                snapshot.EffectiveSettingsJson,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (effectiveSettings?.Network == null)
            {
                _logger.LogWarning(
                    "OutboxWorker: Network settings is null after deserialization, using defaults");
                return new NetworkSettings { SyncEnabled = true, SyncFrequency = "realtime" };
            }

            return effectiveSettings.Network;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "OutboxWorker: Failed to load network settings, using defaults (SyncEnabled=true, SyncFrequency=realtime)");
            return new NetworkSettings { SyncEnabled = true, SyncFrequency = "realtime" };
        }
    }

    /// <summary>
    /// Gets the poll interval based on sync frequency setting.
    /// </summary>
    private TimeSpan GetPollInterval(string? frequency)
    {
        // Matching is case-insensitive. A null or unknown frequency falls back to the configured
        // poll interval.
        return frequency?.ToLowerInvariant() switch
        {
            "realtime" => _defaultPollInterval,
            "hourly" => TimeSpan.FromHours(1),
            "daily" => TimeSpan.FromDays(1),
            "manual" => TimeSpan.FromHours(24),  // Long interval for manual mode
            _ => _defaultPollInterval  // Default fallback
        };
    }

    /// <summary>
    /// Called when the agent gate state changes. Triggers immediate processing when the gate opens.
    /// </summary>
    private void OnAgentGateStateChanged(bool isOpen)
    {
        // Gate closed: the poll loop will pause on its next iteration.
        if (!isOpen)
        {
            _logger.LogDebug("OutboxWorker: Agent gate closed, sync processing will pause");
            return;
        }

        // Fire and forget - we don't want to block the gate notification.
        // The TriggerProcessingAsync method handles cancellation via _stoppingToken.
        SafeVoid.Run(() => TriggerProcessingAsync("agent gate opened", releaseAuthBlocked: true), _logger, nameof(OnAgentGateStateChanged));
    }

    /// <summary>
    /// Triggers immediate processing of pending outbox entries.
    /// Called when the agent gate opens, when an upload hold ends, or on a manual sync request.
    /// </summary>
    private async Task TriggerProcessingAsync(string reason, bool releaseAuthBlocked)
    {
        try
        {
            _logger.LogInformation("OutboxWorker: {Reason}, processing pending entries immediately", reason);

            // Triggers other than the gate opening are left to the poll loop while the gates are closed.
            if (!releaseAuthBlocked && !await ShouldProcessNowAsync(_stoppingToken))
            {
                _logger.LogDebug("OutboxWorker: {Reason} - gates closed, leaving it to the poll loop", reason);
                return;
            }

            // When the gate reopens, entries held back by failed authentication are retried right away.
            if (releaseAuthBlocked) await ReleaseAuthBlockedAsync(_stoppingToken);

            // Publish the flag BEFORE trying the lock: if another pass holds it, that pass serves this
            // trigger after releasing.
            Interlocked.Exchange(ref _pendingTriggerAfterRelease, 1);

            if (await _processingLock.WaitAsync(0, _stoppingToken))
            {
                try
                {
                    // This pass serves the trigger itself, so its own note is cleared. Any note
                    // set after this point comes from a newer trigger and is served by the drain
                    // below.
                    Interlocked.Exchange(ref _pendingTriggerAfterRelease, 0);

                    var includeFileUploads = await UploadsEnabledAsync(_stoppingToken);
                    await ProcessPendingEntriesAsync(includeFileUploads, _stoppingToken);
                }
                finally
                {
                    _processingLock.Release();
                }

                // A second trigger may have set the flag while this pass held the lock; serve it now
                // instead of leaving it to the next poll interval.
                await DrainPendingTriggerAsync(_stoppingToken);
            }
            else
            {
                _logger.LogDebug("OutboxWorker: gate-triggered processing deferred - poll-triggered processing already in progress, will re-check after release");
            }
        }
        catch (OperationCanceledException) when (_stoppingToken.IsCancellationRequested)
        {
            // Expected during shutdown
            _logger.LogDebug("OutboxWorker: Immediate processing cancelled during shutdown");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing pending entries after gate opened");
        }
    }
}
