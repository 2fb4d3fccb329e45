/*
 * Dispatches queued outbox entries to the sync step their type names and records each entry's
 * result in the outbox repository. HandleAsync lowercases the type and routes to one handler:
 * match metadata create-or-update, file upload with quota preflight and lease heartbeats,
 * finalization retry, local recording cleanup, or rank observation posting. Each handler reads its
 * payload through ReadPayload, calls its remote or local port, then sets the entry's status
 * (Succeeded, Failed, Pending, QuotaBlocked) or records a classified failure. A successful match
 * sync then plans that match's file uploads, and a file upload that completes the match publishes
 * MatchFilesSynced. Exceptions that escape a handler are recorded as a failure in HandleAsync and
 * rethrown to the caller.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.Models.DTO;
using VelveNo.Models.Matches;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure;
using VelveNo.WindowsApp.Core.Features.RankObservation.Domain;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services
{
    /// <summary>
    /// Handles outbox entries by performing the actual sync operations.
    /// </summary>
    public sealed class OutboxEntryHandler : IOutboxEntryHandler
    {
        /// <summary>
        /// Creates, reads and updates match metadata on the server, and confirms finished file
        /// uploads.
        /// </summary>
        private readonly IMatchApiClient _matchApiClient;
        /// <summary>
        /// Performs the byte upload; its exceptions (held, not wanted, quota) decide the entry's
        /// status in HandleFileUploadAsync.
        /// </summary>
        private readonly IBlobStorage _blobStorage;
        private readonly IMatchRepository _matchRepository;
        private readonly IOutboxRepository _outboxRepository;
        private readonly ISyncPlanner _syncPlanner;
        private readonly IFinalizationRetryPort _finalizationRetryPort;
        private readonly IQuotaApiClient _quotaApiClient;
        /// <summary>
        /// Optional; when null, every upload is treated as keeping a library copy.
        /// </summary>
        private readonly ICloudStoragePreference? _cloudStorage;
        /// <summary>
        /// Only FinalizeMaxRetryCount is read here, to decide when a finalization retry stops.
        /// </summary>
        private readonly DataSyncOptions _options;
        private readonly ILogger<OutboxEntryHandler> _logger;
        /// <summary>
        /// Supplies the time used to space lease heartbeats during uploads.
        /// </summary>
        private readonly IClock _clock;
        private readonly IEventBus _eventBus;
        private readonly ILocalRecordingCleanupService _cleanupService;
        private readonly IRankApiClient _rankApiClient;

        /// <summary>
        /// Every dependency except the cloud storage preference is required; a null one, or null
        /// options, throws ArgumentNullException at construction.
        /// </summary>
        public OutboxEntryHandler(
            IMatchApiClient matchApiClient,
            IBlobStorage blobStorage,
            IMatchRepository matchRepository,
            IOutboxRepository outboxRepository,
            ISyncPlanner syncPlanner,
            IFinalizationRetryPort finalizationRetryPort,
            IQuotaApiClient quotaApiClient,
            IOptions<DataSyncOptions> options,
            ILogger<OutboxEntryHandler> logger,
            IClock clock,
            IEventBus eventBus,
            ILocalRecordingCleanupService cleanupService,
            IRankApiClient rankApiClient,
            ICloudStoragePreference? cloudStorage = null)
        {
            _matchApiClient = matchApiClient ?? throw new ArgumentNullException(nameof(matchApiClient));
            _blobStorage = blobStorage ?? throw new ArgumentNullException(nameof(blobStorage));
            _matchRepository = matchRepository ?? throw new ArgumentNullException(nameof(matchRepository));
            _outboxRepository = outboxRepository ?? throw new ArgumentNullException(nameof(outboxRepository));
            _syncPlanner = syncPlanner ?? throw new ArgumentNullException(nameof(syncPlanner));
            _finalizationRetryPort = finalizationRetryPort ?? throw new ArgumentNullException(nameof(finalizationRetryPort));
            _quotaApiClient = quotaApiClient ?? throw new ArgumentNullException(nameof(quotaApiClient));
            _cloudStorage = cloudStorage;
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
            _cleanupService = cleanupService ?? throw new ArgumentNullException(nameof(cleanupService));
            _rankApiClient = rankApiClient ?? throw new ArgumentNullException(nameof(rankApiClient));
        }

        /// <inheritdoc />
        public async Task HandleAsync(OutboxEntry entry, CancellationToken ct = default)
        {
            _logger.LogDebug("Handling outbox entry {EntryId} of type {Type}", entry.Id, entry.Type);

            try
            {
                // Matching is case-insensitive because the type is lowercased first, so
                // "MatchUpdated" becomes "matchupdated" and reaches HandleMatchSyncAsync just as
                // "match" does.
                switch (entry.Type.ToLowerInvariant())
                {
                    case "match":
                    case "matchupdated":
                        await HandleMatchSyncAsync(entry, ct);
                        break;

                    case "file":
                        await HandleFileUploadAsync(entry, ct);
                        break;

                    case "finalize":
                        await HandleFinalizeRetryAsync(entry, ct);
                        break;

                    case "cleanup":
                        await HandleCleanupAsync(entry, ct);
                        break;

                    case "rank_observation":
                        await HandleRankObservationAsync(entry, ct);
                        break;

                    default:
                        _logger.LogWarning("Unknown outbox entry type: {Type}", entry.Type);
                        // An unknown type never becomes handleable on retry - send it to the dead-letter queue.
                        await _outboxRepository.RecordFailureAsync(
                            entry.Id, OutboxFailureKind.Rejected, "Unknown entry type: " + entry.Type, ct);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a handler, including an unusable payload thrown by
                // ReadPayload, is logged and recorded with its classified failure kind, then
                // rethrown so the caller still sees it.
                _logger.LogError(ex, "Error handling outbox entry {EntryId}", entry.Id);
                await _outboxRepository.RecordFailureAsync(
                    entry.Id, OutboxFailureClassifier.Classify(ex), ex.Message, ct);
                throw;
            }
        }

        /// <summary>
        /// Deserializes an entry's payload, routing both failure modes (invalid JSON and an
        /// empty payload) through the single non-retryable path.
        /// </summary>
        private static T ReadPayload<T>(OutboxEntry entry) where T : class
        {
            try
            {
                // JsonSerializer returns null for a JSON literal null, which is turned into the
                // same exception type as malformed JSON.
                return JsonSerializer.Deserialize<T>(entry.PayloadJson)
                    ?? throw new UnusableOutboxEntryException(
                        $"Outbox entry {entry.Id} ({entry.Type}) has an empty {typeof(T).Name} payload", null);
            }
            catch (JsonException ex)
            {
                throw new UnusableOutboxEntryException(
                    $"Outbox entry {entry.Id} ({entry.Type}) payload is not a valid {typeof(T).Name}: {ex.Message}",
                    ex);
            }
        }

        /// <summary>
        /// Called after the entry is marked Succeeded, on both the normal and the conflict path of
        /// a match sync.
        /// </summary>
        private async Task PublishMetadataSyncedAsync(Guid matchGuid, CancellationToken ct)
        {
            // Best-effort: a publish failure must not fail the outbox entry, which is already
            // marked Succeeded by then.
            try
            {
                await _eventBus.PublishAsync(new MatchMetadataSynced(matchGuid), ct);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to publish MatchMetadataSynced for match {MatchGuid} (benign - renderer refreshes on navigation)",
                    matchGuid);
            }
        }

        private async Task HandleMatchSyncAsync(OutboxEntry entry, CancellationToken ct)
        {
            // Read outside the try below, so a bad payload skips this method's failure handling
            // and is handled only by HandleAsync.
            var matchDto = ReadPayload<MatchDto>(entry);

            _logger.LogInformation("Syncing match {MatchGuid} to cloud", matchDto.MatchGuid);

            try
            {
                // Check if match already exists on server by GUID
                // If it does, UPDATE instead of CREATE (handles case where outbox entry is stale)
                var existingMatch = await _matchApiClient.GetMatchAsync(matchDto.MatchGuid, ct);

                // Used only for logging; on update it comes from the GET result, on create from
                // the create response.
                int cloudMatchId;
                IReadOnlyList<string> pendingUploadRoles;
                if (existingMatch != null)
                {
                    // Match exists on server - this is an update, not a create
                    _logger.LogDebug("Match {MatchGuid} already exists on server (Id: {Id}), updating instead",
                        matchDto.MatchGuid, existingMatch.Id);
                    var updated = await _matchApiClient.UpdateMatchAsync(matchDto.MatchGuid, matchDto, ct);
                    cloudMatchId = existingMatch.Id;
                    // The roles returned by update or create are passed to
                    // PlanConsumerUploadsAsync once the metadata sync is recorded.
                    pendingUploadRoles = updated.PendingUploadRoles;
                }
                else
                {
                    // Match doesn't exist - create it
                    var created = await _matchApiClient.CreateMatchAsync(matchDto, ct);
                    cloudMatchId = created.Id;
                    pendingUploadRoles = created.PendingUploadRoles;
                    _logger.LogInformation("Match {MatchGuid} created on cloud with ID {CloudMatchId}",
                        matchDto.MatchGuid, cloudMatchId);
                }

                // Order matters here: the local match is marked synced, the entry is marked
                // Succeeded, the event is published, and only then are file uploads planned, so
                // upload planning runs only after the server has accepted the metadata.
                await _matchRepository.MarkMetadataSyncedAsync(matchDto.MatchGuid, ct);

                // Mark outbox entry as processed
                await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Succeeded, null, ct);

                await PublishMetadataSyncedAsync(matchDto.MatchGuid, ct);

                _logger.LogDebug("Match {MatchGuid} synced successfully, planning file uploads", matchDto.MatchGuid);

                // After successful match sync, plan file uploads
                await _syncPlanner.PlanFileUploadsAsync(matchDto.MatchGuid, ct);

                // The server's PendingUploadRoles says which sections want the local file.
                await _syncPlanner.PlanConsumerUploadsAsync(matchDto.MatchGuid, pendingUploadRoles, ct);
            }
            catch (HttpRequestException httpEx) when (httpEx.StatusCode == HttpStatusCode.Conflict)
            {
                // 409 Conflict on create - match was created by another device or concurrent request
                // Fall back to update
                _logger.LogWarning("Conflict creating match {MatchGuid}, attempting update", matchDto.MatchGuid);
                // Reached for a 409 from any of the calls above, not only from create; other HTTP
                // errors fall to the general catch below. The fallback updates, then reads the
                // match back and marks local metadata synced only if the server returns it.
                try
                {
                    var updated = await _matchApiClient.UpdateMatchAsync(matchDto.MatchGuid, matchDto, ct);
                    var cloudMatch = await _matchApiClient.GetMatchAsync(matchDto.MatchGuid, ct);

                    if (cloudMatch != null)
                    {
                        await _matchRepository.MarkMetadataSyncedAsync(matchDto.MatchGuid, ct);
                    }

                    // Mark outbox entry as processed
                    await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Succeeded, null, ct);

                    await PublishMetadataSyncedAsync(matchDto.MatchGuid, ct);

                    _logger.LogDebug("Match {MatchGuid} synced successfully (after conflict), planning file uploads", matchDto.MatchGuid);

                    // After successful match sync, plan file uploads
                    await _syncPlanner.PlanFileUploadsAsync(matchDto.MatchGuid, ct);
                    await _syncPlanner.PlanConsumerUploadsAsync(matchDto.MatchGuid, updated.PendingUploadRoles, ct);
                }
                catch (Exception updateEx)
                {
                    // An exception thrown from this nested handler is not caught by the sibling
                    // catch below, so the failure is recorded here before it travels up to
                    // HandleAsync.
                    _logger.LogError(updateEx, "Failed to update conflicting match {MatchGuid}", matchDto.MatchGuid);
                    await _outboxRepository.RecordFailureAsync(
                        entry.Id, OutboxFailureClassifier.Classify(updateEx), updateEx.Message, ct);
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Covers every non-conflict error, whether raised by the server calls, the local
                // repository or upload planning.
                _logger.LogError(ex, "Failed to sync match {MatchGuid}", matchDto.MatchGuid);
                await _outboxRepository.RecordFailureAsync(
                    entry.Id, OutboxFailureClassifier.Classify(ex), ex.Message, ct);
                throw;
            }
        }

        private async Task HandleFinalizeRetryAsync(OutboxEntry entry, CancellationToken ct)
        {
            var payload = ReadPayload<FinalizeRetryPayload>(entry);
            var matchGuid = payload.MatchGuid;

            _logger.LogInformation("Dispatching finalization retry for match {MatchGuid}", matchGuid);

            FinalizationRetryOutcome outcome;
            try
            {
                // Exceptions are swallowed here and mapped to Retryable, so a failing port follows
                // the backoff path below instead of reaching HandleAsync's catch.
                outcome = await _finalizationRetryPort.RetryAsync(matchGuid, ct);
            }
            catch (Exception ex)
            {
                // Any port failure is treated as retryable.
                _logger.LogError(ex, "Finalization retry dispatch threw for match {MatchGuid}, treating as retryable", matchGuid);
                outcome = FinalizationRetryOutcome.Retryable;
            }

            // Any outcome other than Retryable completes the entry, since there is nothing further
            // to retry.
            if (outcome != FinalizationRetryOutcome.Retryable)
            {
                await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Succeeded, null, ct);
                return;
            }

            // When the retry cap is reached, mark the finalization as terminal.
            if (entry.RetryCount + 1 >= _options.FinalizeMaxRetryCount)
            {
                // The check counts the current attempt: with FinalizeMaxRetryCount 5, an entry at
                // RetryCount 4 gives 4 + 1 = 5 >= 5 and is marked terminal, while RetryCount 3
                // gives 4 and is not. The entry is still set to Failed afterwards.
                await _finalizationRetryPort.MarkTerminalCapExhaustedAsync(matchGuid, ct);
            }

            // Mark outbox as Failed so it is rescheduled
            await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Failed, "Finalization retryable, rescheduled via outbox backoff", ct);
        }

        private async Task HandleFileUploadAsync(OutboxEntry entry, CancellationToken ct)
        {
            var fileUpload = ReadPayload<FileUploadPayload>(entry);

            // Checked before any file or network access, so a device-only role succeeds even when
            // its file is missing.
            if (MatchFileRoles.StaysOnDevice(fileUpload.Role))
            {
                // Mics and voice chat only render locally, so they never go up.
                await SkipDeviceOnlyUploadAsync(entry, fileUpload, ct);
                return;
            }

            _logger.LogInformation("Uploading file {Role} for match {MatchGuid}",
                fileUpload.Role, fileUpload.MatchGuid);

            try
            {
                // File upload requires the file to still exist
                if (!File.Exists(fileUpload.LocalPath))
                {
                    _logger.LogWarning("File not found: {LocalPath}", fileUpload.LocalPath);
                    // The file is gone; no retry can recover it.
                    await _outboxRepository.RecordFailureAsync(
                        entry.Id, OutboxFailureKind.Rejected, "File not found: " + fileUpload.LocalPath, ct);
                    // Returns without throwing, so HandleAsync records nothing further for this
                    // entry.
                    return;
                }

                // Read the current keep-in-library toggle for the upload and confirm. Without a
                // preference port the file is kept in the library.
                bool keepInLibrary = _cloudStorage is null
                    || await _cloudStorage.KeepLibraryCopyAsync(ct);

                // Preflight the server quota for library uploads; the PUT's own enforcement stays
                // the authoritative gate.
                var match = await _matchRepository.GetByGuidAsync(fileUpload.MatchGuid, ct);
                // The preflight runs only when the match is known locally (its UserGuid is
                // needed), the upload keeps a library copy, and it is not a consumer upload;
                // otherwise the upload proceeds unchecked.
                if (match is not null && keepInLibrary && !fileUpload.ForConsumer)
                {
                    bool canUpload = true;
                    try
                    {
                        canUpload = await _quotaApiClient.CanUploadAsync(match.UserGuid, fileUpload.SizeBytes, ct);
                    }
                    catch (Exception qex)
                    {
                        // Treat an unreachable quota endpoint as "allowed" so a transient outage doesn't
                        // block uploads; the PUT's own enforcement remains the authoritative gate.
                        _logger.LogWarning(qex, "Quota preflight failed for match {MatchGuid}, proceeding with upload", fileUpload.MatchGuid);
                    }

                    if (!canUpload)
                    {
                        _logger.LogWarning("Upload blocked by quota preflight for match {MatchGuid}", fileUpload.MatchGuid);
                        // QuotaBlocked is set as a status rather than recorded as a failure, and
                        // the method returns without uploading.
                        await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.QuotaBlocked, "Storage quota exceeded", ct);
                        return;
                    }
                }

                // Log roughly every 10 MB uploaded (and on the final 100%).
                long lastReportedBytes = 0;
                // Starts the heartbeat timer at upload start, so the first beat comes about 60
                // seconds in.
                var lastHeartbeat = _clock.UtcNow.UtcDateTime;
                // Extends the entry's lease while the upload runs; it is stopped in the finally
                // below whether the upload succeeds or throws.
                var heartbeat = new LeaseHeartbeat(_outboxRepository, entry.Id, _logger);
                var progress = new Progress<UploadProgress>(p =>
                {
                    // The threshold is 10 MiB, 10,485,760 bytes: with lastReportedBytes 0, a
                    // callback at 12,000,000 bytes logs and moves the mark to 12,000,000, and the
                    // next log needs at least 22,485,760 bytes or the final callback where
                    // BytesSent equals TotalBytes.
                    if (p.BytesSent - lastReportedBytes >= 10L * 1024 * 1024 || p.BytesSent == p.TotalBytes)
                    {
                        _logger.LogDebug(
                            "Uploading {MatchGuid}/{Role}: {BytesSent}/{TotalBytes} bytes ({Percent:F1}%)",
                            fileUpload.MatchGuid, fileUpload.Role, p.BytesSent, p.TotalBytes,
                            (double)p.BytesSent / p.TotalBytes * 100);
                        lastReportedBytes = p.BytesSent;
                    }

                    // Rides the progress callbacks, so a healthy long upload pushes the lease
                    // about once a minute.
                    var now = _clock.UtcNow.UtcDateTime;
                    // Beats only when at least 60 seconds have passed since the last beat; because
                    // this runs only inside progress callbacks, an upload that reports no progress
                    // gets no beats.
                    if ((now - lastHeartbeat).TotalSeconds >= 60)
                    {
                        lastHeartbeat = now;
                        heartbeat.TryBeat(ct);
                    }
                });

                UploadOutcome uploaded;
                try
                {
                    try
                    {
                        // KnownChecksum lets the blob storage reuse the queued hash when it still
                        // fits the file on disk.
                        uploaded = await _blobStorage.UploadAsync(
                            fileUpload.LocalPath, fileUpload.MatchGuid, fileUpload.Role, keepInLibrary, progress, ct,
                            KnownChecksum(fileUpload, entry));
                    }
                    finally
                    {
                        await heartbeat.StopAsync();
                    }
                }
                catch (InvalidOperationException ex) when (ex is not StorageQuotaExceededException && ex is not UploadNotWantedException)
                {
                    // A plain InvalidOperationException from the upload sets Failed and returns
                    // without rethrowing, while the quota and not-wanted subclasses are excluded
                    // by the filter and fall through to their own catches below.
                    _logger.LogWarning("Upload blocked for match {MatchGuid}: {Message}", fileUpload.MatchGuid, ex.Message);
                    await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Failed, ex.Message, ct);
                    return;
                }

                _logger.LogInformation("File {BlobName} uploaded successfully", uploaded.BlobName);

                var fileDto = new MatchFileDto
                {
                    Role = fileUpload.Role,
                    BlobName = uploaded.BlobName,
                    SizeBytes = uploaded.SizeBytes,
                    ChecksumSha256 = uploaded.Sha256,
                    IsUploaded = true,
                    UploadSessionId = uploaded.UploadSessionId,
                    KeepInLibrary = keepInLibrary
                };

                // The server answers with a storage location; null, or "Library" in any case such
                // as "library", counts as cloud storage, and any other value does not.
                var storageLocation = await _matchApiClient.ConfirmFileUploadAsync(fileUpload.MatchGuid, fileDto, ct);
                var isCloudStoragePath = storageLocation == null
                    || storageLocation.Equals("Library", StringComparison.OrdinalIgnoreCase);

                // Returns true only for the call that completes the match, which gates both the
                // log and the MatchFilesSynced event.
                var justFullySynced = await _matchRepository.MarkFileUploadedAsync(
                    fileUpload.MatchGuid, fileUpload.Role, uploaded.BlobName, isCloudStoragePath, ct);

                if (justFullySynced)
                {
                    _logger.LogInformation("All files uploaded for match {MatchGuid}, marked as fully synced", fileUpload.MatchGuid);
                }

                // Mark outbox entry as processed after MarkFileUploadedAsync has persisted.
                await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Succeeded, null, ct);

                // Published after the entry is Succeeded; a publish failure is only logged and
                // does not fail the entry.
                if (justFullySynced)
                {
                    try
                    {
                        await _eventBus.PublishAsync(new MatchFilesSynced(fileUpload.MatchGuid), ct);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex,
                            "Failed to publish MatchFilesSynced for match {MatchGuid} - delete-after-sync cleanup trigger lost for this match (benign, no reconciliation sweep)",
                            fileUpload.MatchGuid);
                    }
                }
            }
            catch (UploadHeldException ex)
            {
                // Not a failure: the bytes are not wanted yet and will still need to be sent, so put
                // the entry straight back as Pending - no failure metadata, no retry count, no backoff.
                _logger.LogInformation(
                    "Upload of {Role} for match {MatchGuid} waits for the recording match to end ({Sent}/{Total} parts sent)",
                    fileUpload.Role, fileUpload.MatchGuid, ex.PartsSent, ex.TotalParts);
                await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Pending, "Held: a match is recording", ct);
            }
            catch (UploadNotWantedException ex)
            {
                // Nothing needs the bytes: drop the queued upload. The file stays where it is.
                _logger.LogInformation(
                    "Upload of {Role} for match {MatchGuid} skipped: {Message}",
                    fileUpload.Role, fileUpload.MatchGuid, ex.Message);
                // Marked Succeeded with a note, so the entry is not retried.
                await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Succeeded,
                    "Skipped: cloud storage is off and nothing is waiting for this file", ct);
            }
            catch (StorageQuotaExceededException qex)
            {
                _logger.LogWarning("Upload blocked by server quota for match {MatchGuid} ({Role}): {Message}",
                    fileUpload.MatchGuid, fileUpload.Role, qex.Message);
                // A server-side quota rejection ends the same way as the preflight block, with no
                // failure recorded and no rethrow.
                await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.QuotaBlocked, "Storage quota exceeded", ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to upload file {Role} for match {MatchGuid}",
                    fileUpload.Role, fileUpload.MatchGuid);
                // UploadFailureKind turns a Rejected classification into Retryable, so an upload
                // error is retried instead of rejected; the exception is then rethrown.
                await _outboxRepository.RecordFailureAsync(
                    entry.Id, UploadFailureKind(ex), ex.Message, ct);
                throw;
            }
        }

        /// <summary>
        /// Marks a device-only audio track (mic, voice chat) done without touching the local
        /// file or the server, and completes the match's sync if every other file is already up.
        /// </summary>
        private async Task SkipDeviceOnlyUploadAsync(OutboxEntry entry, FileUploadPayload fileUpload, CancellationToken ct)
        {
            _logger.LogInformation(
                "Upload of {Role} for match {MatchGuid} skipped: microphone and voice-chat tracks stay on this PC",
                fileUpload.Role, fileUpload.MatchGuid);
            // Nothing is read or sent; the entry is completed with a note explaining the skip.
            await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Succeeded,
                "Skipped: microphone and voice-chat tracks stay on this PC", ct);

            // True only if this call completes the match, in which case MatchFilesSynced is
            // published; otherwise the method ends here.
            var justFullySynced = await _matchRepository.MarkFilesSyncedIfCompleteAsync(fileUpload.MatchGuid, ct);
            if (!justFullySynced)
            {
                return;
            }

            _logger.LogInformation("All cloud files uploaded for match {MatchGuid}, marked as fully synced", fileUpload.MatchGuid);
            try
            {
                await _eventBus.PublishAsync(new MatchFilesSynced(fileUpload.MatchGuid), ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to publish MatchFilesSynced for match {MatchGuid} - delete-after-sync cleanup trigger lost for this match (benign, no reconciliation sweep)",
                    fileUpload.MatchGuid);
            }
        }

        /// <summary>
        /// Returns the known hash only when it provably still describes the bytes on disk: the
        /// stored length must match and the file must not have been written after the entry was
        /// queued. Otherwise the file is hashed again.
        /// </summary>
        private static string? KnownChecksum(FileUploadPayload fileUpload, OutboxEntry entry)
        {
            // A 64-character value fits a hex SHA-256; an empty, blank or other-length value falls
            // back to hashing. A reused value is returned lowercased.
            if (string.IsNullOrWhiteSpace(fileUpload.Checksum) || fileUpload.Checksum.Length != 64)
                return null;

            try
            {
                var info = new FileInfo(fileUpload.LocalPath);
                // Example: SizeBytes 1000 with a 1000-byte file last written before the entry's
                // CreatedAt reuses the checksum; a 1001-byte file, or a write after queueing,
                // returns null. CreatedAt is labelled UTC without conversion.
                return info.Length == fileUpload.SizeBytes
                    && info.LastWriteTimeUtc <= DateTime.SpecifyKind(entry.CreatedAt, DateTimeKind.Utc)
                    ? fileUpload.Checksum.ToLowerInvariant()
                    : null;
            }
            catch (IOException)
            {
                // A missing file makes FileInfo.Length throw FileNotFoundException, an
                // IOException, so it also lands here and yields null.
                return null;
            }
        }

        /// <summary>
        /// Classifies an upload failure; a rejection on an upload is retried like any other failure.
        /// </summary>
        private static OutboxFailureKind UploadFailureKind(Exception ex)
        {
            // Every other kind passes through unchanged.
            var kind = OutboxFailureClassifier.Classify(ex);
            return kind == OutboxFailureKind.Rejected ? OutboxFailureKind.Retryable : kind;
        }

        private async Task HandleCleanupAsync(OutboxEntry entry, CancellationToken ct)
        {
            var payload = ReadPayload<CleanupPayload>(entry);
            var matchGuid = payload.MatchGuid;

            _logger.LogInformation("Dispatching local recording cleanup for match {MatchGuid}", matchGuid);

            // Exceptions from the cleanup service are not caught here and reach HandleAsync.
            var cleanup = await _cleanupService.CleanupAsync(matchGuid, ct);

            if (cleanup.Outcome == LocalRecordingCleanupOutcome.Failed)
            {
                _logger.LogWarning("Local recording cleanup failed for match {MatchGuid}: {Note}",
                    matchGuid, cleanup.Note);
                // Failed is set as a status without throwing, using the error text when present
                // and the note otherwise.
                await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Failed,
                    cleanup.Error ?? cleanup.Note, ct);
                return;
            }

            _logger.LogInformation("Local recording cleanup outcome {Outcome} for match {MatchGuid}: {Note}",
                cleanup.Outcome, matchGuid, cleanup.Note);
            // Every outcome other than Failed completes the entry, with the note kept as its
            // message.
            await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Succeeded, cleanup.Note, ct);
        }

        private async Task HandleRankObservationAsync(OutboxEntry entry, CancellationToken ct)
        {
            var payload = ReadPayload<RankObservationPayload>(entry);

            _logger.LogInformation(
                "Posting rank observation for game {Game}: SR={Sr}",
                payload.Game, payload.Sr);

            try
            {
                // Only these four payload fields are sent.
                var dto = new RankObservationDto
                {
                    Game = payload.Game,
                    Sr = payload.Sr,
                    Confidence = payload.Confidence,
                    ObservedAtUtc = payload.ObservedAtUtc,
                };

                var success = await _rankApiClient.PostRankObservationAsync(dto, ct);
                // A false result is a rejection without an exception: the entry is set to Failed
                // and the method returns normally.
                if (!success)
                {
                    _logger.LogWarning(
                        "Rank observation post rejected by server for game {Game}",
                        payload.Game);
                    await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Failed,
                        "Server rejected rank observation", ct);
                    return;
                }

                await _outboxRepository.UpdateStatusAsync(entry.Id, OutboxStatus.Succeeded, null, ct);
            }
            catch (HttpRequestException hex)
            {
                // HTTP errors and other exceptions are handled alike, logged, recorded with the
                // classified kind and rethrown; this catch only adds the status code to the log.
                _logger.LogError(hex,
                    "HTTP error posting rank observation for game {Game}: {StatusCode}",
                    payload.Game, hex.StatusCode);
                await _outboxRepository.RecordFailureAsync(
                    entry.Id, OutboxFailureClassifier.Classify(hex), hex.Message, ct);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Failed to post rank observation for game {Game}",
                    payload.Game);
                await _outboxRepository.RecordFailureAsync(
                    entry.Id, OutboxFailureClassifier.Classify(ex), ex.Message, ct);
                throw;
            }
        }
    }
}
