using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using System.Diagnostics;
using System.Text.Json;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Persistence;

/// <summary>
/// SQLite implementation of IOutboxRepository using the existing SyncQueue table.
/// Implements optimistic concurrency, exponential backoff with 20% jitter, and max-retry policies.
/// Claimed entries are identified by a per-claim lease token.
/// </summary>
public sealed class OutboxRepository : IOutboxRepository
{
    private readonly IDbContextFactory<LocalDbContext> _dbContextFactory;
    private readonly ILogger<OutboxRepository> _logger;
    private readonly IClock _clock;
    private readonly DataSyncOptions _options;
    private readonly string _leaseOwner;

    /// <summary>
    /// What every `finalize` entry is typed as on the queue — and the marker matched in SQL below to
    /// give it its own retry budget.
    /// </summary>
    private const string FinalizeEntryType = "finalize";

    /// <summary>
    /// What a stored game clip is typed as on the queue. Such entries are claimed only when file
    /// uploads are included, and after every other claimable entry.
    /// </summary>
    private const string FileEntryType = "file";

    /// <summary>
    /// Entry types that carry match metadata.
    /// </summary>
    private static readonly string[] MetadataEntryTypes = { "match", "matchupdated" };

    /// <summary>
    /// Entry types that reach the server.
    /// </summary>
    private static readonly string[] ServerBoundEntryTypes =
        { "match", "matchupdated", FileEntryType, "rank_observation" };

    /// <summary>
    /// Lease owner of this process (machine_pid_guid). Claim tokens extend it with a per-claim GUID, so
    /// the leases of one process can be told apart from those of any other.
    /// </summary>
    internal static readonly string ProcessLeaseOwner =
        $"{Environment.MachineName}_{Environment.ProcessId}_{Guid.NewGuid():N}";

    /// <summary>
    /// Queue statuses that stand for unfinished work.
    /// </summary>
    private static readonly string[] ActiveStatuses = { "Pending", "Processing", "QuotaBlocked", "AuthBlocked" };

    /// <summary>Lease wall-clock seconds, from options.</summary>
    private int LeaseDurationSeconds => _options.LeaseDurationSeconds;

    /// <summary>Max backoff wall-clock seconds, from options.</summary>
    private int MaxBackoffSeconds => _options.MaxBackoffSeconds;

    /// <summary>
    /// The retry budget THIS entry gets — the one GetPendingAsync claims it against and the retry
    /// increment below stops at, so the two can never disagree. Finalize entries have their own ceiling.
    /// </summary>
    private int MaxRetryCountFor(string type) =>
        string.Equals(type, FinalizeEntryType, StringComparison.OrdinalIgnoreCase)
            ? _options.FinalizeMaxRetryCount
            : _options.MaxRetryCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="OutboxRepository"/> class.
    /// </summary>
    /// <param name="dbContextFactory">Factory for creating LocalDbContext instances.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="clock">Time source.</param>
    /// <param name="options">Data synchronization configuration options.</param>
    public OutboxRepository(IDbContextFactory<LocalDbContext> dbContextFactory, ILogger<OutboxRepository> logger, IClock clock, IOptions<DataSyncOptions> options)
    {
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        // All instances in the process share one owner prefix, so dead-process release treats the
        // leases of any of them as its own.
        _leaseOwner = ProcessLeaseOwner;
    }

    /// <summary>
    /// Enqueues the entry into persistent local storage.
    /// </summary>
    /// <param name="entry">Outbox entry to store.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="ArgumentNullException">Thrown when entry is null.</exception>
    /// <exception cref="Exception">Thrown when database save fails.</exception>
    public async Task EnqueueAsync(OutboxEntry entry, CancellationToken ct = default)
    {
        if (entry is null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

            // Resolve the owner from the local match row (by the entry's match guid, else its
            // correlation guid), which is the authority for a match's owner. The caller's owner is
            // used only while the match has no known owner.
            var owner = await MatchOwnerAsync(db, entry.MatchGuid ?? entry.CorrelationGuid, ct) ?? entry.OwnerLocalUserId;

            var op = new LocalSyncOperation
            {
                Id = entry.Id,
                Type = entry.Type,
                Payload = entry.PayloadJson,
                Status = entry.Status.ToString(),
                CorrelationGuid = entry.CorrelationGuid,
                CreatedAt = entry.CreatedAt,
                RetryCount = entry.RetryCount,
                LastAttemptAt = entry.LastAttemptAt,
                LastError = entry.LastError,
                NextAttemptAt = null,
                OwnerLocalUserId = owner
            };

            // Add new entry.
            await db.SyncQueue.AddAsync(op, ct);
            await db.SaveChangesAsync(ct);

            // The warning is skipped for finalize entries because the claim SQL accepts owner-less
            // finalize rows.
            if (owner == null && !string.Equals(entry.Type, FinalizeEntryType, StringComparison.OrdinalIgnoreCase))
            {
                // Held, not orphaned: every claim path filters by owner, so this entry cannot be sent
                // until its match's owner is known. (Finalize is the one owner-null class and proceeds.)
                _logger.LogWarning("Outbox entry {EntryId} of type {Type} has no known owner; it is held until one is known (never sent for another user)", entry.Id, entry.Type);
            }

            _logger.LogDebug("Enqueued outbox entry {EntryId} of type {Type} with correlation {CorrelationGuid} for owner {Owner}", entry.Id, entry.Type, entry.CorrelationGuid, owner);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enqueue outbox entry {EntryId} of type {Type}", entry.Id, entry.Type);
            throw;
        }
    }

    /// <summary>
    /// The local match's owner for the given match guid. Null when no guid is given or the match
    /// has no known owner.
    /// </summary>
    private static async Task<int?> MatchOwnerAsync(LocalDbContext db, Guid? matchGuid, CancellationToken ct)
    {
        // A null guid skips the lookup, and the caller's owner is used instead.
        if (matchGuid is not { } guid)
        {
            return null;
        }

        // When no match row has this guid, the result is null, and the caller's owner is used.
        return await db.Matches.AsNoTracking()
            .Where(m => m.MatchGuid == guid)
            .Select(m => (int?)m.LocalUserId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Gets up to maxCount PENDING entries and claims them by marking them as Processing.
    /// Filters out entries in backoff/cooldown phases using NextAttemptAt.
    /// Entries are sorted chronologically, file entries last.
    ///
    /// CRITICAL: Claiming uses optimistic concurrency via conditional UPDATE with RowsAffected
    /// to prevent concurrent claims by multiple workers.
    /// </summary>
    public async Task<IReadOnlyList<OutboxEntry>> GetPendingAsync(int maxCount, bool includeFileUploads, int ownerLocalUserId, CancellationToken ct)
    {
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
            var now = _clock.UtcNow.UtcDateTime;
            // One lease end is computed for the whole batch, so every row claimed in this call
            // expires at the same time.
            var leaseUntil = now.AddSeconds(LeaseDurationSeconds);
            var results = new List<OutboxEntry>();

            // Reclaim dead leases BEFORE the scan: without this an entry leased to a crashed
            // worker stays "Processing" forever (the scan only takes Pending/QuotaBlocked/
            // AuthBlocked rows).
            await ReclaimExpiredLeasesAsync(db, now);

            // Up to maxCount SINGLE-ROW claims, so each claimed entry is owned by exactly one worker.
            // Only rows of this owner are claimed, plus owner-less finalize entries.
            for (var i = 0; i < maxCount; i++)
            {
                await using var transaction = await db.Database.BeginTransactionAsync(ct);
                try
                {
                    // One-statement claim: the row is selected and leased in the same UPDATE.
                    // File entries are ordered after every other entry, then by creation time.
                    var claimToken = $"{_leaseOwner}_{Guid.NewGuid():N}";
                    // Placeholders: {0} now, {1} token, {2} lease end, {3} global cap, {4}
                    // finalize type, {5} finalize cap, {6} file flag, {7} file type, {8} owner. A
                    // row qualifies only if its lease is absent or expired, so rows whose lease is
                    // still live are skipped. Owner-less rows are claimed only when they are
                    // finalize entries.
                    var updated = await db.Database.ExecuteSqlRawAsync(
                        """
                        UPDATE SyncQueue
                        SET Status = 'Processing',
                            LastAttemptAt = {0},
                            LeaseOwner = {1},
                            LeaseUntil = {2}
                        WHERE Id IN (
                            SELECT Id FROM SyncQueue
                            WHERE (OwnerLocalUserId = {8} OR (OwnerLocalUserId IS NULL AND Type = {4}))
                              AND Status IN ('Pending', 'QuotaBlocked', 'AuthBlocked')
                              AND RetryCount < (CASE WHEN Type = {4} THEN {5} ELSE {3} END)
                              AND (NextAttemptAt IS NULL OR NextAttemptAt <= {0})
                              AND (LeaseUntil IS NULL OR LeaseUntil <= {0})
                              AND ({6} = 1 OR Type <> {7})
                            ORDER BY CASE WHEN Type = {7} THEN 1 ELSE 0 END, CreatedAt
                            LIMIT 1
                        )
                        """,
                        now,
                        claimToken,
                        leaseUntil,
                        // Global ceiling.
                        _options.MaxRetryCount,
                        FinalizeEntryType,
                        // Finalize's OWN ceiling.
                        _options.FinalizeMaxRetryCount,
                        includeFileUploads ? 1 : 0,
                        FileEntryType,
                        ownerLocalUserId);

                    // No row matched, so nothing more is claimable for this owner right now. The
                    // empty transaction is committed and the loop ends early.
                    if (updated == 0)
                    {
                        await transaction.CommitAsync(ct);
                        break;
                    }

                    // Re-read by this claim's exact token: LeaseOwner identifies this claim exactly, where CorrelationGuid can
                    // coincidentally match other entries (and there may be more than one Processing row).
                    var claimed = await db.SyncQueue.FirstOrDefaultAsync(o => o.Status == "Processing" && o.LeaseOwner == claimToken, ct);

                    if (claimed != null)
                    {
                        results.Add(MapToDomain(claimed));
                    }

                    await transaction.CommitAsync(ct);
                }
                catch
                {
                    // Only the current claim is rolled back. Claims committed earlier in this call
                    // stay Processing until their lease expires and the reclaim step frees them.
                    await transaction.RollbackAsync(ct);
                    throw;
                }
            }

            _logger.LogTrace("Claimed {Count} pending outbox entries for processing (LeaseOwner: {LeaseOwner})", results.Count, _leaseOwner);
            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve and claim pending outbox entries");
            // Errors yield an empty list rather than an exception, so a failed poll looks the same
            // as an empty queue to the caller.
            return Array.Empty<OutboxEntry>();
        }
    }

    /// <summary>
    /// Reverts expired leases back to Pending status.
    /// This prevents orphaned entries from crashed workers holding Processing lock forever.
    /// </summary>
    private async Task ReclaimExpiredLeasesAsync(LocalDbContext db, DateTime now)
    {
        try
        {
            var reclaimed = await db.Database.ExecuteSqlRawAsync(
                """
                UPDATE SyncQueue
                SET Status = 'Pending',
                    LeaseOwner = NULL,
                    LeaseUntil = NULL
                WHERE Status = 'Processing'
                  AND LeaseUntil IS NOT NULL
                  AND LeaseUntil <= {0}
                """,
                now);

            if (reclaimed > 0)
            {
                _logger.LogWarning("Reclaimed {Count} expired leases from crashed/stalled workers", reclaimed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to reclaim expired leases");
        }
    }

    /// <summary>
    /// Reverts Processing entries whose lease owner is no longer a running process back to Pending.
    /// Leases of this process and leases whose owner may still be alive are left alone.
    /// Returns the number of entries released.
    /// </summary>
    public async Task<int> ReleaseLeasesOfDeadProcessesAsync(CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // The trailing underscore matches exactly this process's owner followed by a claim GUID,
        // not some other owner that merely begins with the same text.
        var ownLeasePrefix = ProcessLeaseOwner + "_";
        var leased = await db.SyncQueue.AsNoTracking()
            .Where(o => o.Status == "Processing")
            .Select(o => new { o.Id, o.LeaseOwner })
            .ToListAsync(ct);

        var released = 0;
        foreach (var row in leased)
        {
            // This process's own leases are never released here, because its workers may still
            // hold them. Those rows come back only when their lease expires.
            if ((row.LeaseOwner != null && row.LeaseOwner.StartsWith(ownLeasePrefix, StringComparison.Ordinal))
                || LeaseOwnerMayBeAlive(row.LeaseOwner))
            {
                continue;
            }

            // Conditional on the lease read above, so a row claimed again meanwhile is left alone.
            released += await db.SyncQueue
                .Where(o => o.Id == row.Id && o.Status == "Processing" && o.LeaseOwner == row.LeaseOwner)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(o => o.Status, "Pending")
                    .SetProperty(o => o.LeaseOwner, (string?)null)
                    .SetProperty(o => o.LeaseUntil, (DateTime?)null),
                    ct);
        }

        if (released > 0)
        {
            _logger.LogWarning("Released {Count} outbox lease(s) held by an agent process that is no longer running", released);
        }

        return released;
    }

    /// <summary>
    /// Liveness predicate for a lease owner of the form machine_pid_guid_claim. Only a process on this
    /// machine other than the current one can keep a lease alive; a probe that fails for any reason
    /// other than a missing process counts as alive.
    /// </summary>
    internal static bool LeaseOwnerMayBeAlive(string? leaseOwner)
    {
        if (string.IsNullOrEmpty(leaseOwner))
        {
            return false;
        }

        var segments = leaseOwner.Split('_');
        // A claim token reads machine_pid_guid_claim, and a machine name may itself hold
        // underscores, so the pid is taken third from the end. For example, "PC_A_1234_ab_cd"
        // splits into five parts: the pid is 1234 and the machine is "PC_A". Fewer than four
        // parts, or a pid that is not a number, means the owner cannot be probed and counts as
        // dead.
        if (segments.Length < 4 || !int.TryParse(segments[^3], out var processId))
        {
            return false;
        }

        // A lease from another machine cannot be probed, so it counts as dead. So does one from
        // this pid: the caller has already skipped this process's own prefix, so a match here
        // means an earlier process that had the same pid.
        if (!string.Equals(string.Join('_', segments[..^3]), Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            || processId == Environment.ProcessId)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id, so the owner is
            // gone and its lease may be released.
            return false;
        }
        catch (Exception)
        {
            // Any other probe failure keeps the lease. Wrongly releasing a live worker's row would
            // let two workers send it.
            return true;
        }
    }

    /// <summary>
    /// Updates the status of an outbox entry. Processing renews the lease; failure statuses are
    /// recorded through RecordFailureAsync.
    /// </summary>
    public async Task UpdateStatusAsync(Guid entryId, OutboxStatus status, string? error = null, CancellationToken ct = default)
    {
        // Processing only renews the lease. It changes no other field and does not check the lease
        // owner.
        if (status == OutboxStatus.Processing)
        {
            await RenewLeaseAsync(entryId, ct: ct);
            return;
        }

        // Failure statuses go through RecordFailureAsync, so attempt classification and
        // retry-budget accounting happen in one place.
        if (status is OutboxStatus.Failed or OutboxStatus.AuthBlocked or OutboxStatus.Rejected)
        {
            var kind = status switch
            {
                OutboxStatus.AuthBlocked => OutboxFailureKind.AuthRequired,
                OutboxStatus.Rejected => OutboxFailureKind.Rejected,
                _ => OutboxFailureKind.Retryable
            };
            await RecordFailureAsync(entryId, kind, error, ct);
            return;
        }

        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
            var op = await db.SyncQueue.FindAsync(new object[] { entryId }, ct);

            if (op == null)
            {
                _logger.LogWarning("Outbox entry {EntryId} not found for status update", entryId);
                return;
            }

            op.LastAttemptAt = _clock.UtcNow.UtcDateTime;

            if (status == OutboxStatus.Succeeded)
            {
                op.Status = "Succeeded";
                op.NextAttemptAt = null;
                // Clear lease holder and expiration.
                op.LeaseOwner = null;
                op.LeaseUntil = null;
                if (!string.IsNullOrEmpty(error))
                {
                    op.LastError = error;
                }
                _logger.LogDebug("Outbox entry {EntryId} (CorrelationGuid: {CorrelationGuid}) completed successfully", entryId, op.CorrelationGuid);
            }
            else if (status == OutboxStatus.Pending)
            {
                // Soft re-enqueue (no increment)
                op.Status = "Pending";
                op.NextAttemptAt = null;
                op.LeaseOwner = null;
                op.LeaseUntil = null;
                _logger.LogDebug("Outbox entry {EntryId} reset to Pending", entryId);
            }
            else if (status == OutboxStatus.QuotaBlocked)
            {
                // Apply cooldown cache delay
                op.Status = "QuotaBlocked";
                op.LastError = error;
                // The quota cooldown sets only NextAttemptAt and does not touch RetryCount. The
                // claim SQL accepts QuotaBlocked rows once that time passes.
                op.NextAttemptAt = _clock.UtcNow.UtcDateTime.AddMinutes(_options.QuotaCacheDurationMinutes);
                op.LeaseOwner = null;
                op.LeaseUntil = null;
                _logger.LogDebug("Outbox entry {EntryId} (CorrelationGuid: {CorrelationGuid}) blocked by quota, will retry after {NextAttempt}", entryId, op.CorrelationGuid, op.NextAttemptAt);
            }

            // Statuses not handled above reach here with only LastAttemptAt changed. Update marks
            // every column modified, so the whole row is written.
            db.SyncQueue.Update(op);
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update status for outbox entry {EntryId}", entryId);
            throw;
        }
    }

    /// <summary>
    /// Records the classified end of a failed upload attempt and writes the next status in one save.
    /// Transient failures wait without spending retry budget, auth failures wait for sign-in, an
    /// account change hands the entry back at once and rejected bodies stop replaying. Only other
    /// failures spend retry budget, and exhausting it leads to Failed.
    /// </summary>
    public async Task RecordFailureAsync(Guid entryId, OutboxFailureKind kind, string? error, CancellationToken ct = default)
    {
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
            var op = await db.SyncQueue.FindAsync(new object?[] { entryId }, ct);
            if (op is null)
            {
                _logger.LogWarning("Outbox entry {EntryId} not found for failure update", entryId);
                return;
            }

            // Only an entry still being processed records this attempt's failure.
            if (!string.Equals(op.Status, "Processing", StringComparison.Ordinal))
            {
                _logger.LogDebug("Outbox entry {EntryId} failure already recorded for this attempt (status {Status})", entryId, op.Status);
                return;
            }

            var now = _clock.UtcNow.UtcDateTime;
            op.LastAttemptAt = now;
            op.LastError = error;
            op.LeaseOwner = null;
            op.LeaseUntil = null;
            switch (kind)
            {
                case OutboxFailureKind.Transient:
                    // The entry goes back to Pending without RetryCount changing, so outages of
                    // any length never exhaust the budget.
                    op.Status = "Pending";
                    // Grows with how long the entry has waited, with per-entry jitter so co-failed
                    // entries do not retry in lockstep.
                    op.NextAttemptAt = now.Add(
                        TransientRetryDelay(op.CreatedAt, now, _options, Jitter()));
                    _logger.LogInformation("Outbox entry {EntryId} ({Type}) failed transiently; retrying after {NextAttempt} without spending its retry budget ({RetryCount}/{MaxRetries})", entryId, op.Type, op.NextAttemptAt, op.RetryCount, MaxRetryCountFor(op.Type));
                    break;
                case OutboxFailureKind.AuthRequired:
                    op.Status = "AuthBlocked";
                    // Hold until the configured delay passes; a re-auth lifts this hold early
                    // (ReleaseAuthBlockedAsync).
                    op.NextAttemptAt = now.AddMinutes(_options.AuthRetryDelayMinutes);
                    _logger.LogWarning("Outbox entry {EntryId} ({Type}) was refused as unauthorized; waiting for auth (next try {NextAttempt})", entryId, op.Type, op.NextAttemptAt);
                    break;
                case OutboxFailureKind.AccountChanged:
                    // The signed-in account is not the entry's owner: hand the row back to the
                    // owner's queue immediately, without a backoff wait.
                    op.Status = "Pending";
                    // RetryCount is left as is and there is no wait, because the failure lay with
                    // the signed-in account and not with the entry.
                    op.NextAttemptAt = null;
                    _logger.LogInformation("Outbox entry {EntryId} ({Type}) was not sent: the signed-in account is not its owner's; back in the owner's queue ({RetryCount}/{MaxRetries} retries spent)", entryId, op.Type, op.RetryCount, MaxRetryCountFor(op.Type));
                    break;
                case OutboxFailureKind.Rejected:
                    // A definitive non-transient response: do not re-queue a body that will keep
                    // failing identically.
                    op.Status = "Rejected";
                    op.NextAttemptAt = null;
                    _logger.LogWarning("Outbox entry {EntryId} ({Type}, CorrelationGuid: {CorrelationGuid}) rejected for good: {Error}", entryId, op.Type, op.CorrelationGuid, error);
                    break;
                default:
                    {
                        // The cap is PER ENTRY TYPE (GetPendingAsync claims with the same one).
                        var maxRetryCount = MaxRetryCountFor(op.Type);
                        op.RetryCount++;
                        // The cap uses >=, which agrees with the claim condition RetryCount < max.
                        // With a cap of 5, the fifth counted failure moves the row to Failed, and
                        // such a row is never claimed again.
                        if (op.RetryCount >= maxRetryCount)
                        {
                            _logger.LogWarning("Outbox entry {EntryId} exceeded max retry count ({MaxRetries}). Setting to Failed (the re-plan sweep may retry it later).", entryId, maxRetryCount);
                            op.Status = "Failed";
                            op.NextAttemptAt = null;
                        }
                        else
                        {
                            // Exponential backoff with 20% jitter.
                            var backoffSeconds = Math.Min(Math.Pow(2, op.RetryCount), MaxBackoffSeconds);
                            var jitter = 1.0 + Jitter();
                            var nextAttempt = now.AddSeconds(backoffSeconds * jitter);

                            op.Status = "Pending";
                            op.NextAttemptAt = nextAttempt;
                            _logger.LogDebug("Outbox entry {EntryId} (CorrelationGuid: {CorrelationGuid}) failed (attempt {RetryCount}/{MaxRetries}). Will retry after {NextAttempt}.", entryId, op.CorrelationGuid, op.RetryCount, maxRetryCount, nextAttempt);
                        }
                        break;
                    }
            }

            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record failure for outbox entry {EntryId}", entryId);
            throw;
        }
    }

    /// <summary>
    /// Jitter in [-0.2, +0.2] from the thread-safe shared random generator.
    /// </summary>
    private static double Jitter() => Random.Shared.NextDouble() * 0.4 - 0.2;

    /// <summary>
    /// The delay before retrying a transiently-failed entry, grown with how long the entry has been
    /// waiting (a tenth of its age), clamped between the configured floor and ceiling and scaled by
    /// the given jitter. A pure function of its inputs.
    /// </summary>
    internal static TimeSpan TransientRetryDelay(
        DateTime createdAt, DateTime now, DataSyncOptions options, double jitter)
    {
        // The age is clamped to zero so a CreatedAt later than now cannot give a negative delay.
        var waitedSeconds = Math.Max(0, (now - createdAt).TotalSeconds);
        // For example, an entry waiting 3000 s gets 300 s, then is held between
        // TransientRetryMinSeconds and TransientRetryMaxMinutes * 60. Math.Clamp throws when the
        // floor is above the ceiling, so the options must keep min seconds at or below max minutes
        // times 60.
        var delaySeconds = Math.Clamp(
            waitedSeconds / 10,
            options.TransientRetryMinSeconds,
            options.TransientRetryMaxMinutes * 60.0);
        // With jitter +0.1, a 300 s delay becomes 330 s. Jitter from Jitter() stays within ±20%.
        return TimeSpan.FromSeconds(delaySeconds * (1.0 + jitter));
    }

    /// <summary>
    /// Lifts the retry hold of every <c>AuthBlocked</c> entry (clears its next attempt time) so the
    /// agent resumes flushing them right after a successful re-authentication, instead of waiting out
    /// their remaining <c>AuthRetryDelayMinutes</c> hold. Returns the count of entries released.
    /// Safe to call when none are waiting (returns 0).
    /// </summary>
    public async Task<int> ReleaseAuthBlockedAsync(CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // Only NextAttemptAt is cleared; the status stays AuthBlocked. The claim SQL takes
        // AuthBlocked rows whose next attempt is null.
        var released = await db.SyncQueue
            .Where(o => o.Status == "AuthBlocked")
            .ExecuteUpdateAsync(s => s.SetProperty(o => o.NextAttemptAt, (DateTime?)null), ct);
        if (released > 0)
        {
            _logger.LogInformation("Released {Count} outbox entr(ies) that were waiting for auth", released);
        }
        return released;
    }

    /// <summary>
    /// Renews the lease of an entry that is still Processing.
    /// </summary>
    public async Task<bool> RenewLeaseAsync(Guid entryId, CancellationToken ct = default)
    {
        try
        {
            var leaseUntil = _clock.UtcNow.UtcDateTime.AddSeconds(LeaseDurationSeconds);

            await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
            // Renewal is conditioned on Processing, so a row already finished, failed or reclaimed
            // is not given a new lease, and false is returned.
            var renewed = await db.SyncQueue
                .Where(o => o.Id == entryId && o.Status == "Processing")
                .ExecuteUpdateAsync(s => s.SetProperty(o => o.LeaseUntil, (DateTime?)leaseUntil), ct);

            if (renewed == 0)
            {
                _logger.LogDebug("Lease not renewed for outbox entry {EntryId}: it is no longer Processing", entryId);
                return false;
            }
            _logger.LogTrace("Renewed lease for outbox entry {EntryId} until {LeaseUntil}", entryId, leaseUntil);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to renew lease for outbox entry {EntryId}", entryId);
            throw;
        }
    }

    /// <summary>
    /// Deletes the outbox entry.
    /// </summary>
    /// <param name="entryId">Unique row entry ID.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <exception cref="Exception">Thrown when database delete fails.</exception>
    public async Task DeleteAsync(Guid entryId, CancellationToken ct = default)
    {
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
            var op = await db.SyncQueue.FindAsync(new object[] { entryId }, ct);
            if (op != null)
            {
                db.SyncQueue.Remove(op);
                await db.SaveChangesAsync(ct);
                _logger.LogDebug("Deleted outbox entry {EntryId}", entryId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete outbox entry {EntryId}", entryId);
            throw;
        }
    }

    /// <summary>
    /// Counts `Pending` entries that are ready to ship now: within their retry budget, not backing
    /// off (NextAttemptAt) and not under a live lease.
    /// </summary>
    public async Task<int> GetPendingCountAsync(CancellationToken ct = default)
    {
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
            var now = _clock.UtcNow.UtcDateTime;
            // Each type counts against the same per-entry cap the claim SQL applies.
            var globalMaxRetryCount = _options.MaxRetryCount;
            var finalizeMaxRetryCount = _options.FinalizeMaxRetryCount;
            // Only Pending rows count here, across all owners. The claim SQL also takes
            // QuotaBlocked and AuthBlocked rows, filtered by owner, so this number can differ from
            // what a claim returns.
            return await db.SyncQueue.CountAsync(o =>
                o.Status == "Pending" &&
                o.RetryCount < (o.Type == FinalizeEntryType
                    ? finalizeMaxRetryCount
                    : globalMaxRetryCount) &&
                (o.NextAttemptAt == null || o.NextAttemptAt <= now) &&
                (o.LeaseUntil == null || o.LeaseUntil <= now), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get pending outbox count");
            // A query failure reports zero rather than throwing.
            return 0;
        }
    }

    /// <summary>
    /// Counts the local matches with unfinished FILE uploads for an owner: DISTINCT match guids read
    /// from the payloads of `file` entries that are Pending or Processing. Unreadable payloads are
    /// not counted.
    /// </summary>
    public async Task<int> CountMatchesUploadingAsync(int ownerLocalUserId, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var payloads = await db.SyncQueue.AsNoTracking()
            .Where(o => o.OwnerLocalUserId == ownerLocalUserId && o.Type == FileEntryType
                     && (o.Status == "Pending" || o.Status == "Processing"))
            .Select(o => o.Payload)
            .ToListAsync(ct);

        // A set is used because several file entries of one match count as one match.
        var matches = new HashSet<Guid>();
        foreach (var payload in payloads)
        {
            try
            {
                // JsonDocument rents pooled buffers, and disposing it returns them.
                using var document = JsonDocument.Parse(payload);
                // The property name match is case-sensitive, and TryGetGuid accepts only a JSON
                // string in GUID form. Any other shape is skipped rather than counted.
                if (document.RootElement.TryGetProperty("MatchGuid", out var matchGuid) && matchGuid.TryGetGuid(out var guid))
                {
                    matches.Add(guid);
                }
            }
            catch (JsonException)
            {
            }
        }
        return matches.Count;
    }

    /// <summary>
    /// Marks every waiting (Pending, QuotaBlocked or AuthBlocked) entry of this type and correlation
    /// as Succeeded with the given note, leaving Processing entries alone. Returns the count updated.
    /// </summary>
    public async Task<int> SupersedeWaitingAsync(string type, Guid correlationGuid, string note, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // Processing rows are left out so an upload already in flight is not marked done under its
        // worker.
        var updated = await db.SyncQueue
            .Where(o => o.Type == type
                     && o.CorrelationGuid == correlationGuid
                     && (o.Status == "Pending" || o.Status == "QuotaBlocked" || o.Status == "AuthBlocked"))
            .ExecuteUpdateAsync(s => s
                // Terminal, so nothing lingers as owed work.
                .SetProperty(o => o.Status, "Succeeded")
                .SetProperty(o => o.LastError, note)
                .SetProperty(o => o.NextAttemptAt, (DateTime?)null)
                .SetProperty(o => o.LeaseOwner, (string?)null)
                .SetProperty(o => o.LeaseUntil, (DateTime?)null),
                ct);
        if (updated > 0)
        {
            _logger.LogInformation("Superseded {Count} waiting {Type} entr(ies) for correlation {Correlation}: {Note}", updated, type, correlationGuid, note);
        }
        return updated;
    }

    /// <summary>
    /// The NEWEST queued entry for a (type, correlation), whatever its status.
    /// </summary>
    public async Task<OutboxEntry?> GetLatestEntryAsync(string type, Guid correlationGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var op = await db.SyncQueue
            .Where(o => o.Type == type && o.CorrelationGuid == correlationGuid)
            .OrderByDescending(o => o.CreatedAt)
            .FirstOrDefaultAsync(ct);

        if (op is null) return null;
        var entry = MapToDomain(op);
        if (entry.Status == OutboxStatus.Processing && op.LeaseUntil is { } leaseUntil && leaseUntil <= _clock.UtcNow.UtcDateTime)
        {
            entry.Status = OutboxStatus.Stuck;
        }
        return entry;
    }

    /// <summary>
    /// Counts this owner's unfinished entries that reach the server (match metadata, files, rank
    /// observations): what Sync status reports as waiting to upload.
    /// </summary>
    public async Task<int> CountQueuedAsync(int ownerLocalUserId, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        return await db.SyncQueue.AsNoTracking()
            .CountAsync(o => o.OwnerLocalUserId == ownerLocalUserId
                          && ServerBoundEntryTypes.Contains(o.Type)
                          && ActiveStatuses.Contains(o.Status), ct);
    }

    /// <summary>
    /// True when an entry of this type and correlation is still unfinished (Pending, Processing or
    /// blocked on quota or sign-in).
    /// </summary>
    public async Task<bool> HasActiveEntryAsync(string type, Guid correlationGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        return await db.SyncQueue.AsNoTracking()
            .AnyAsync(o => o.Type == type
                        && o.CorrelationGuid == correlationGuid
                        && ActiveStatuses.Contains(o.Status), ct);
    }

    /// <summary>
    /// Deletes Succeeded entries whose last attempt (or, never attempted, creation) is older than
    /// <paramref name="olderThan"/>. Returns the count deleted.
    /// </summary>
    public async Task<int> PruneSucceededAsync(TimeSpan olderThan, CancellationToken ct = default)
    {
        var cutoff = _clock.UtcNow.UtcDateTime - olderThan;
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var pruned = await db.SyncQueue
            .Where(o => o.Status == "Succeeded" && (o.LastAttemptAt ?? o.CreatedAt) < cutoff)
            .ExecuteDeleteAsync(ct);
        if (pruned > 0)
        {
            _logger.LogInformation("Pruned {Count} succeeded outbox entr(ies) older than {Cutoff:O}", pruned, cutoff);
        }
        return pruned;
    }

    /// <summary>
    /// Gives this owner's server-bound entries that ran out of retry budget (Failed) at least
    /// <paramref name="failedFor"/> ago a fresh attempt: back to Pending with the budget reset,
    /// oldest first, at most <paramref name="maxEntries"/>. Returns the count re-planned.
    /// </summary>
    public async Task<int> ReplanFailedAsync(TimeSpan failedFor, int maxEntries, int ownerLocalUserId, CancellationToken ct = default)
    {
        if (maxEntries <= 0) return 0;
        var cutoff = _clock.UtcNow.UtcDateTime - failedFor;
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var ids = await db.SyncQueue.AsNoTracking()
            .Where(o => o.OwnerLocalUserId == ownerLocalUserId
                     && o.Status == "Failed"
                     && ServerBoundEntryTypes.Contains(o.Type)
                     && (o.LastAttemptAt ?? o.CreatedAt) <= cutoff)
            .OrderBy(o => o.CreatedAt)
            .Select(o => o.Id)
            .Take(maxEntries)
            .ToListAsync(ct);
        if (ids.Count == 0) return 0;

        // Conditional on Failed, so a row another pass re-planned meanwhile is not counted twice.
        return await db.SyncQueue
            .Where(o => ids.Contains(o.Id) && o.Status == "Failed")
            .ExecuteUpdateAsync(s => s
                .SetProperty(o => o.Status, "Pending")
                .SetProperty(o => o.RetryCount, 0)
                .SetProperty(o => o.NextAttemptAt, (DateTime?)null)
                .SetProperty(o => o.LeaseOwner, (string?)null)
                .SetProperty(o => o.LeaseUntil, (DateTime?)null),
                ct);
    }

    /// <summary>
    /// Maps EF Core LocalSyncOperation entity to domain OutboxEntry structure.
    /// </summary>
    private static OutboxEntry MapToDomain(LocalSyncOperation operation)
    {
        return new OutboxEntry
        {
            Id = operation.Id,
            Type = operation.Type,
            PayloadJson = operation.Payload,
            Status = Enum.TryParse<OutboxStatus>(operation.Status, out var status)
                ? status
                : OutboxStatus.Pending,
            CorrelationGuid = operation.CorrelationGuid,
            RetryCount = operation.RetryCount,
            CreatedAt = operation.CreatedAt,
            LastAttemptAt = operation.LastAttemptAt,
            LastError = operation.LastError,
            OwnerLocalUserId = operation.OwnerLocalUserId
        };
    }
}
