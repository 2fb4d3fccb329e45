using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Application;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;
using System.IO;

namespace VelveNo.WindowsApp.Core.Features.MatchDeletion
{
    /// <summary>
    /// 1.1.4: what to do with stuck matches of recordings that are not VelveNo files -
    /// the user recording their screen (OBS, Bandicam) saw to a .mp4 that VelveNo uploaded.
    ///
    /// When the VelveNo session and the RECORDING identity are unknown and the linked file
    /// is not a VelveNo recording (under no version's name) - delete the server copy and
    /// the match locally, KEEPING the file.
    ///
    /// The steps: server first, then a forced Aborted journal debt for the file, then the
    /// sync queue entries and upload sessions of the match, then the match rows.
    /// </summary>
    public sealed class ForeignRecordingRelease : IForeignRecordingRelease
    {
        /// <summary>The journal detail, and the reason a released file must never be
        /// re-linked by any path - the server session was deleted and is not recoverable.</summary>
        internal const string ReleasedDetail = "Not a VelveNo recording: released, the file kept (1.1.4)";

        private readonly IDbContextFactory<LocalDbContext> _dbContextFactory;
        private readonly IFinalizationJournal _journal;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IUploadSessionStore? _uploadSessions;
        private readonly ILogger<ForeignRecordingRelease> _logger;

        public ForeignRecordingRelease(
            IDbContextFactory<LocalDbContext> dbContextFactory,
            IFinalizationJournal journal,
            IServiceScopeFactory scopeFactory,
            ILogger<ForeignRecordingRelease> logger,
            IUploadSessionStore? uploadSessions = null)
        {
            _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
            _journal = journal ?? throw new ArgumentNullException(nameof(journal));
            _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _uploadSessions = uploadSessions;
        }

        /// <summary>
        /// Returns the number of matches released for localUserId; zero when no debt qualifies.
        /// </summary>
        public async Task<int> ReleaseAsync(int localUserId, CancellationToken ct)
        {
            // One context is shared by every read and bulk delete in this call.
            await using var context = await _dbContextFactory.CreateDbContextAsync(ct);

            // Every open debt with no identity at all.
            var debts = await context.MatchFinalizations.AsNoTracking()
                .Where(f => f.SessionGuid == Guid.Empty
                    && f.RecordingGuid == Guid.Empty
                    && f.Status != "Aborted"
                    && f.Status != "Recording"
                    && f.Status != "Running")
                .Select(f => new { f.MatchGuid, f.VideoPath })
                .ToListAsync(ct);

            // Counts only matches fully released; skipped rows are not counted.
            var released = 0;

            foreach (var row in debts)
            {
                // Cancellation is checked between matches, so a cancel never stops midway through
                // the steps of one match.
                ct.ThrowIfCancellationRequested();

                // Strictly one user's debts: no match at all (already gone), or a match
                // of this user with no game set.
                var match = await context.Matches.AsNoTracking()
                    .Where(m => m.MatchGuid == row.MatchGuid)
                    .Select(m => new { m.LocalUserId, m.Game })
                    .FirstOrDefaultAsync(ct);

                // Files are read before the match is deleted, because the cascade removes them and
                // their roles are needed for the correlation ids and upload sessions.
                var files = await context.MatchFiles.AsNoTracking()
                    .Where(f => f.MatchGuid == row.MatchGuid)
                    .Select(f => new { f.Role, f.LocalPath })
                    .ToListAsync(ct);

                // The raw role is matched case-insensitively; with no raw file, rawPath is null
                // and the journal path falls back to the debt's VideoPath.
                var rawPath = files.FirstOrDefault(
                    f => string.Equals(f.Role, "raw", StringComparison.OrdinalIgnoreCase))
                    ?.LocalPath;

                // VelveNo owns a file if either name matches a VelveNo version.
                if (IsVelveNoName(row.VideoPath) || IsVelveNoName(rawPath)
                    || match != null && (match.LocalUserId != localUserId || !string.IsNullOrWhiteSpace(match.Game)))
                    continue;

                // A server delete is tried only while a local match row exists; with no match, the
                // local cleanup proceeds directly. A failed or unavailable delete skips the row so
                // the server copy and local match stay in step, and it is retried on a later call.
                if (match != null && !await DeletedOnServerAsync(row.MatchGuid, ct))
                    continue;

                // The debt is marked Aborted with the released detail, keeping the file.
                await _journal.MarkAbortedAsync(row.MatchGuid, Guid.Empty, Guid.Empty, rawPath ?? row.VideoPath, ReleasedDetail, ct);

                // Then the match-keyed sync entries and the upload sessions of the match.
                var correlations = files
                    .Select(file => (Guid?)SyncPlanner.GenerateFileCorrelationId(row.MatchGuid, file.Role))
                    .Append(row.MatchGuid)
                    .ToList();
                // The correlation list holds each file's generated id plus the match guid itself,
                // so entries keyed by file role and by match are both removed. Only rows are
                // deleted; the video file on disk is not touched.
                var removed = await context.SyncQueue.Where(q => correlations.Contains(q.CorrelationGuid)).ExecuteDeleteAsync(ct);

                // Roles are made distinct case-insensitively so each upload session is removed
                // once; with no session store registered this step does nothing.
                foreach (var role in files.Select(f => f.Role).Distinct(StringComparer.OrdinalIgnoreCase))
                    _uploadSessions?.Remove(row.MatchGuid, role);

                // Matches cascade to their MatchFile rows.
                await context.Matches
                    .Where(m => m.MatchGuid == row.MatchGuid)
                    .ExecuteDeleteAsync(ct);

                // Released is incremented only after the match rows are deleted.
                released++;
                _logger.LogInformation("[ForeignRelease] Released match {MatchGuid}: {File} is not a VelveNo recording - the server copy and the match are gone, the file is kept ({Entries} sync entries removed)",
                    row.MatchGuid, Path.GetFileName(rawPath ?? row.VideoPath), removed);
            }

            return released;
        }

        private static bool IsVelveNoName(string? path)
            => !string.IsNullOrWhiteSpace(path) && RecordingFileGroups.IsRecordingName(Path.GetFileName(path));

        /// <summary>
        /// True only for Deleted or AlreadyDeleted; any other outcome, or no registered client,
        /// keeps the match for a later attempt.
        /// </summary>
        private async Task<bool> DeletedOnServerAsync(Guid matchGuid, CancellationToken ct)
        {
            // The API client is resolved from a fresh scope per call, since this class holds only
            // a scope factory.
            await using var scope = _scopeFactory.CreateAsyncScope();
            var client = scope.ServiceProvider.GetService<IMatchDeletionApiClient>();
            if (client == null)
            {
                _logger.LogWarning("[ForeignRelease] Match delete is not available; match {MatchGuid} is kept for now", matchGuid);
                return false;
            }
            var outcome = await client.DeleteAsync(matchGuid, ct);
            if (outcome == ServerMatchDeleteOutcome.Deleted || outcome == ServerMatchDeleteOutcome.AlreadyDeleted)
                return true;
            _logger.LogWarning("[ForeignRelease] The server did not delete match {MatchGuid} ({Outcome}); tried again on the next start", matchGuid, outcome);
            return false;
        }
    }
}
