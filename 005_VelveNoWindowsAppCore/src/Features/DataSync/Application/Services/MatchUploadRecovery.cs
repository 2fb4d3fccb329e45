namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

using Microsoft.Extensions.Logging;
using VelveNo.Models.Matches;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <inheritdoc cref="IMatchUploadRecovery"/>
public sealed class MatchUploadRecovery : IMatchUploadRecovery
{
    private const string FileEntryType = "file";

    // The two local stores are each ground truth for their own half — the upload flags
    // live on the device match's files, the executor's status lives in the outbox — so
    // the diagnosis is a join of the two, never a copy of either.
    private readonly IMatchRepository matchRepository;
    private readonly IOutboxRepository outboxRepository;
    private readonly ISyncPlanner syncPlanner;
    private readonly ILogger<MatchUploadRecovery> logger;

    public MatchUploadRecovery(
        IMatchRepository matchRepository,
        IOutboxRepository outboxRepository,
        ISyncPlanner syncPlanner,
        ILogger<MatchUploadRecovery> logger)
    {
        this.matchRepository = matchRepository;
        this.outboxRepository = outboxRepository;
        this.syncPlanner = syncPlanner;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<MatchUploadDiagnosis> DiagnoseAndRecoverAsync(
        Guid matchGuid,
        CancellationToken ct = default)
    {
        var match = await this.matchRepository.GetByGuidAsync(matchGuid, ct);
        // An unknown match, or one whose metadata has not synced yet, reports None rather than an
        // error. File uploads are not diagnosed before the metadata is in the cloud.
        if (match == null || !match.CloudSync.IsMetadataSynced)
        {
            return new MatchUploadDiagnosis(MatchUploadBlocker.None, null);
        }

        // Only consumer files have an enqueue path. A `stays-on-device` file is never a
        // backlog.
        var notUploaded = match.Files
            .Where(f => !f.IsUploaded && !MatchFileRoles.StaysOnDevice(f.Role))
            .ToList();
        if (notUploaded.Count == 0)
        {
            return new MatchUploadDiagnosis(MatchUploadBlocker.None, null);
        }

        if (notUploaded.Any(f => !File.Exists(f.LocalPath)))
        {
            // Checked first: replanning a file that isn't there re-points the outbox at a
            // dead path, and every status this diagnoses would then be for the wrong reason.
            return new MatchUploadDiagnosis(MatchUploadBlocker.LocalFileMissing, null);
        }

        // This list is index-aligned with notUploaded, and the replan filter below reads it by
        // position. Keep the order and count equal.
        var latest = new List<OutboxEntry?>(notUploaded.Count);
        foreach (var file in notUploaded)
        {
            latest.Add(await this.outboxRepository.GetLatestEntryAsync(
                FileEntryType,
                SyncPlanner.GenerateFileCorrelationId(matchGuid, file.Role),
                ct));
        }

        // One quota-blocked file stops the whole match. Requeueing is skipped even for siblings
        // that failed or were never queued.
        if (latest.Any(e => e?.Status == OutboxStatus.QuotaBlocked))
        {
            // Nothing is requeued for a quota-blocked file; this is reported only.
            return new MatchUploadDiagnosis(MatchUploadBlocker.QuotaBlocked, null);
        }

        // No entry means the worker never reached the file; a failed, stuck or rejected
        // entry has stopped. Both are requeued.
        var needsReplan = notUploaded
            .Where((_, i) =>
            {
                var status = latest[i]?.Status;
                return status is null or OutboxStatus.Failed or OutboxStatus.Stuck or OutboxStatus.Rejected;
            })
            .Select(f => f.Role)
            .ToList();

        if (needsReplan.Count > 0)
        {
            // The reported error comes from the first failed or rejected entry, in file order,
            // that has one. A stuck entry never supplies it. If nothing qualifies, the log shows
            // "(never queued)" even when stuck entries exist.
            var lastError = latest.FirstOrDefault(
                e => e?.Status is OutboxStatus.Failed or OutboxStatus.Rejected
                     && e.LastError != null)
                ?.LastError;

            this.logger.LogInformation(
                "Restarting stopped upload(s) of {Roles} for match {MatchGuid} (last error: {LastError})",
                string.Join(",", needsReplan), matchGuid, lastError ?? "(never queued)");

            // Only the stopped roles are passed. Files whose entries are still pending or running
            // are left alone, so they are not planned twice.
            await this.syncPlanner.PlanConsumerUploadsAsync(matchGuid, needsReplan, ct);
            return new MatchUploadDiagnosis(MatchUploadBlocker.Restarted, lastError);
        }

        // Everything is still in progress — leave it be.
        return new MatchUploadDiagnosis(MatchUploadBlocker.Uploading, null);
    }

    /// <inheritdoc />
    public Task RequestUploadsAsync(
        Guid matchGuid,
        IReadOnlyCollection<string> roles,
        CancellationToken ct = default)
        => this.syncPlanner.PlanConsumerUploadsAsync(matchGuid, roles, ct);
}
