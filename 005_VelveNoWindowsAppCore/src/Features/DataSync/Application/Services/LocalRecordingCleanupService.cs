using VelveNo.Models.Matches;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Deletes local match video files after successful cloud sync.
/// Only deletes role-typed files after every file is confirmed synced.
/// DeleteAfterSync OFF, protected matches and unsynced files are never touched.
/// Failures are returned so the cleanup queue can keep retrying; unexpected exceptions propagate.
/// </summary>
public sealed class LocalRecordingCleanupService : ILocalRecordingCleanupService
{
    private readonly IMatchRepository _matchRepository;
    private readonly IConfigFacade _configFacade;
    private readonly ILogger<LocalRecordingCleanupService> _logger;
    private readonly bool _deletionDisabled;

    public LocalRecordingCleanupService(
        IMatchRepository matchRepository,
        IConfigFacade configFacade,
        ILogger<LocalRecordingCleanupService> logger,
        IOptions<StorageCleanupOptions>? cleanupOptions = null)
    {
        _matchRepository = matchRepository ?? throw new ArgumentNullException(nameof(matchRepository));
        _configFacade = configFacade ?? throw new ArgumentNullException(nameof(configFacade));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Dry-run/safety valve only: when on, detection and backoff run but no files are deleted.
        _deletionDisabled = cleanupOptions?.Value.DisableDeletion ?? false;
    }

    /// <summary>
    /// Gates run from cheapest and most global to most specific, and each early return leaves every
    /// file in place. Only the IO catch below and the protection-read failure report Failed, so
    /// only those get retried by the queue's backoff.
    /// </summary>
    public async Task<LocalRecordingCleanupResult> CleanupAsync(Guid matchGuid, CancellationToken ct = default)
    {
        // 1. Read the setting (fail-safe: any read failure = skip)
        bool deleteAfterSyncEnabled;
        try
        {
            var snapshot = await _configFacade.GetSnapshotAsync(ct);
            var settingsJson = snapshot.EffectiveSettingsJson;
            // Case-insensitive binding so the settings JSON matches the model whatever its
            // property casing. A null result from a "null" document counts as OFF, not as an
            // error.
            var opts = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var settings = System.Text.Json.JsonSerializer.Deserialize<VelveNoAppSettings>(settingsJson, opts);
            // Both the user setting AND the current tier's capability must allow auto-delete.
            deleteAfterSyncEnabled = (settings?.Storage.DeleteAfterSync ?? false)
                                     && snapshot.Caps.AllowAutoDelete;
        }
        catch (Exception ex)
        {
            // Any failure in the snapshot read or in parsing, including a JsonException, lands
            // here and ends in no deletion.
            _logger.LogWarning(ex,
                "[Cleanup] Failed to read settings for match {MatchGuid}, treating delete-after-sync as OFF (fail-safe)",
                matchGuid);
            deleteAfterSyncEnabled = false;
        }

        if (!deleteAfterSyncEnabled)
        {
            _logger.LogDebug("[Cleanup] Delete-after-sync is off, skipping match {MatchGuid}", matchGuid);
            return new LocalRecordingCleanupResult(
                LocalRecordingCleanupOutcome.SkippedDisabled,
                "SkippedDisabled: delete-after-sync setting is off");
        }

        // 2. Pre-state gates (all must pass before deleting anything)
        var match = await _matchRepository.GetByGuidAsync(matchGuid, ct);
        // A null match also counts as not synced. Files whose role stays on device are ignored
        // here, so a never-uploaded file of that kind does not block cleanup.
        if (match is null || !match.SyncState.AreFilesSynced ||
            match.Files.Any(f => !f.IsUploaded && !MatchFileRoles.StaysOnDevice(f.Role)))
        {
            _logger.LogInformation(
                "[Cleanup] Match {MatchGuid} not (fully) synced, skipping with zero deletions", matchGuid);
            return new LocalRecordingCleanupResult(
                LocalRecordingCleanupOutcome.SkippedNotSynced,
                "SkippedNotSynced: not every file is confirmed synced");
        }

        // non-library cloud copies are temporary
        // keep the local recording until the library copies are in place
        if (match.Files.Any(f => !f.IsLibraryCopy && !MatchFileRoles.StaysOnDevice(f.Role)))
        {
            // This is reported as SkippedNotSynced, not Failed, so the queue treats it the same as
            // a match that has not finished syncing.
            _logger.LogInformation(
                "[Cleanup] Match {MatchGuid} has temporary (non-library) cloud copies, keeping the local recording", matchGuid);
            return new LocalRecordingCleanupResult(
                LocalRecordingCleanupOutcome.SkippedNotSynced,
                "SkippedNotSynced: cloud copy is temporary (not a library copy)");
        }

        bool isProtected;
        try
        {
            // The protection check runs after the sync gates, so the repository is only asked for
            // matches that would otherwise be deleted.
            isProtected = await _matchRepository.IsProtectedAsync(matchGuid, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[Cleanup] Failed to read protection state for match {MatchGuid}, entry will retry via backoff (fail-safe: no delete)",
                matchGuid);
            // A failed protection read counts as a retryable failure, not a skip, so the entry is
            // tried again later instead of being treated as done.
            return new LocalRecordingCleanupResult(
                LocalRecordingCleanupOutcome.Failed,
                "Failed: protection state read failed, retrying via backoff (fail-safe: no delete)",
                ex.Message);
        }
        if (isProtected)
        {
            _logger.LogInformation("[Cleanup] Match {MatchGuid} is protected, skipping", matchGuid);
            return new LocalRecordingCleanupResult(
                LocalRecordingCleanupOutcome.SkippedProtected,
                "SkippedProtected: match is protected");
        }

        // Dry-run/safety valve (Storage:Cleanup:DisableDeletion): all gates above already ran,
        // so the detection/backoff/queue path is exercised against the real DB, but nothing is
        // deleted.
        if (_deletionDisabled)
        {
            // The filter is the same as in the delete loop below, so the warnings list exactly the
            // files a real run would remove.
            foreach (var file in match.Files.Where(f =>
                !string.IsNullOrWhiteSpace(f.LocalPath) && !MatchFileRoles.StaysOnDevice(f.Role)))
            {
                _logger.LogWarning(
                    "[Cleanup] Storage:Cleanup:DisableDeletion - would delete {LocalPath} (role {Role}) for match {MatchGuid}",
                    file.LocalPath, file.Role, matchGuid);
            }
            return new LocalRecordingCleanupResult(
                LocalRecordingCleanupOutcome.SkippedDisabled,
                "SkippedDisabled: local deletion is disabled (Storage:Cleanup:DisableDeletion)");
        }

        // 3. Delete the local files. File.Delete on a missing file is a no-op in .NET,
        // so a lost race (cloud restore / another run) is treated as already-deleted.
        var deletedCount = 0;
        // Deletion is not transactional. Files deleted before an IO error stay deleted, and a
        // retry skips them through the File.Exists check.
        foreach (var file in match.Files)
        {
            if (string.IsNullOrWhiteSpace(file.LocalPath) || MatchFileRoles.StaysOnDevice(file.Role)) continue;
            try
            {
                if (File.Exists(file.LocalPath))
                {
                    File.Delete(file.LocalPath);
                    // Only files actually removed in this run are counted. A run where every file
                    // was already gone still returns Deleted, with a count of 0.
                    deletedCount++;
                }
                else
                {
                    _logger.LogDebug(
                        "[Cleanup] {LocalPath} (role {Role}) already absent for match {MatchGuid}, treating as deleted",
                        file.LocalPath, file.Role, matchGuid);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.LogWarning(ex,
                    "[Cleanup] IO error deleting {LocalPath} (role {Role}) for match {MatchGuid}, entry will retry via backoff",
                    file.LocalPath, file.Role, matchGuid);
                // The first IO or access error stops the loop, so later files are left for the
                // retry. Any other exception type propagates to the caller.
                return new LocalRecordingCleanupResult(
                    LocalRecordingCleanupOutcome.Failed,
                    $"Failed deleting role '{file.Role}': {ex.Message}",
                    ex.Message);
            }
        }

        _logger.LogInformation("[Cleanup] Deleted {DeletedCount} local file(s) for match {MatchGuid}",
            deletedCount, matchGuid);
        return new LocalRecordingCleanupResult(
            LocalRecordingCleanupOutcome.Deleted,
            $"Deleted {deletedCount} file(s)");
    }
}
