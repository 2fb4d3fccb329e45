using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelveNo.Models.Matches;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Payload for a match finalize retry entry.
/// </summary>
internal sealed record FinalizeRetryPayload(Guid MatchGuid);

/// <summary>
/// Payload for a match cleanup entry.
/// </summary>
internal sealed record CleanupPayload(Guid MatchGuid);

/// <summary>
/// Payload for a file upload outbox entry
/// </summary>
/// <param name="ForConsumer">
/// Set when the upload was planned for specific roles that an analysis or
/// share is waiting on.
/// </param>
internal sealed record FileUploadPayload(
    Guid MatchGuid,
    string Role,
    string LocalPath,
    long SizeBytes,
    string Checksum,
    bool ForConsumer = false
);

/// <summary>
/// Plan sync work by creating service-owned outbox entries.
/// Idempotent: skips work that already has an active outbox entry.
/// </summary>
public sealed class SyncPlanner : ISyncPlanner
{
    private readonly IMatchRepository _matchRepository;
    private readonly IOutboxRepository _outboxRepository;
    private readonly IGameMetadataNormalizer _metadataNormalizer;
    private readonly ISyncOwner _syncOwner;
    private readonly ILogger<SyncPlanner> _logger;
    private readonly ICloudStoragePreference? _cloudStorage;

    public SyncPlanner(
        IMatchRepository matchRepository,
        IOutboxRepository outboxRepository,
        IGameMetadataNormalizer metadataNormalizer,
        ISyncOwner syncOwner,
        ILogger<SyncPlanner> logger,
        ICloudStoragePreference? cloudStorage = null)
    {
        // Optional: when absent, the cloud-storage gate is skipped and uploads are always planned.
        _cloudStorage = cloudStorage;
        _matchRepository = matchRepository ?? throw new ArgumentNullException(nameof(matchRepository));
        _outboxRepository = outboxRepository ?? throw new ArgumentNullException(nameof(outboxRepository));
        _metadataNormalizer = metadataNormalizer ?? throw new ArgumentNullException(nameof(metadataNormalizer));
        _syncOwner = syncOwner ?? throw new ArgumentNullException(nameof(syncOwner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task PlanMatchSyncAsync(CancellationToken ct = default)
    {
        _logger.LogDebug("Planning match sync");

        SyncOwner? syncOwner = await _syncOwner.GetCurrentAsync(ct);
        if (syncOwner is null)
        {
            _logger.LogDebug("No signed-in local user; no match sync planned");
            return;
        }

        // Only the signed-in local user's matches are planned, so another user's records are never
        // enqueued under this owner.
        IReadOnlyList<MatchRecord> unsyncedMatches =
            await _matchRepository.GetMetadataUnsyncedAsync(syncOwner.LocalUserId, ct);
        if (unsyncedMatches.Count == 0)
        {
            _logger.LogDebug("No unsynced matches found");
            return;
        }

        _logger.LogInformation("Found {Count} unsynced matches to sync", unsyncedMatches.Count);

        foreach (MatchRecord match in unsyncedMatches)
        {
            // A failure on one match is logged and the loop moves on, so one bad record does not
            // stop the rest from being queued.
            try
            {
                // Matches are keyed by their own MatchGuid as correlation; this check is what
                // makes repeated planning passes not duplicate rows.
                if (await _outboxRepository.HasActiveEntryAsync("match", match.MatchGuid, ct))
                {
                    _logger.LogDebug("Match {MatchGuid} already has active outbox entry, skipping", match.MatchGuid);
                    continue;
                }

                // The canonical game name is resolved here, at the moment the match
                // leaves the device, so every later reader of this payload sees
                // one catalogue name.
                var matchDto = await MatchCloudPayload.BuildAsync(match, _metadataNormalizer, ct);
                // The normalised DTO is serialised now, so the queued row carries the name
                // resolved at enqueue time.
                string payloadJson = JsonSerializer.Serialize(matchDto);

                OutboxEntry outboxEntry = new OutboxEntry
                {
                    Id = Guid.NewGuid(),
                    Type = "match",
                    PayloadJson = payloadJson,
                    Status = OutboxStatus.Pending,
                    CorrelationGuid = match.MatchGuid,
                    CreatedAt = DateTime.UtcNow,
                    RetryCount = 0
                };

                await _outboxRepository.EnqueueAsync(outboxEntry, ct);
                _logger.LogDebug("Enqueued match {MatchGuid} for sync", match.MatchGuid);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to enqueue match {MatchGuid}", match.MatchGuid);
            }
        }
    }

    public async Task PlanFileUploadsAsync(Guid matchGuid, CancellationToken ct = default)
    {
        _logger.LogDebug("Planning file uploads for match {MatchGuid}", matchGuid);

        // Under local-only storage the library files are not uploaded in the
        // background.
        if (_cloudStorage is not null && !await _cloudStorage.KeepLibraryCopyAsync(ct))
        {
            _logger.LogDebug("Cloud storage is off; no library uploads planned for match {MatchGuid}", matchGuid);
            return;
        }

        await PlanUploadsAsync(matchGuid, roles: null, ct);
    }

    /// <summary>
    /// Plans the uploads an analysis or share is waiting on. Waiting entries
    /// for those files are superseded first, so they do not block the fresh
    /// plan that shares their correlation guid.
    /// </summary>
    /// <param name="roles">The file roles being waited on.</param>
    public async Task PlanConsumerUploadsAsync(Guid matchGuid, IReadOnlyCollection<string> roles, CancellationToken ct = default)
    {
        if (roles.Count == 0)
        {
            return;
        }

        _logger.LogInformation(
            "Planning uploads of {Roles} for match {MatchGuid}: an analysis or share is waiting for them",
            string.Join(",", roles), matchGuid);

        foreach (string role in roles)
        {
            // Runs before planning because the fresh entry shares this correlation guid; a waiting
            // entry left in place would make HasActiveEntryAsync skip the new one.
            await _outboxRepository.SupersedeWaitingAsync(
                "file", GenerateFileCorrelationId(matchGuid, role),
                "Superseded: an analysis or share is waiting for this file", ct);
        }

        await PlanUploadsAsync(matchGuid, roles, ct);
    }

    private async Task PlanUploadsAsync(Guid matchGuid, IReadOnlyCollection<string>? roles, CancellationToken ct)
    {
        // Set only when the plan was asked for specific roles — which is what
        // an analysis or a share asks for.
        bool forConsumer = roles != null;
        MatchRecord? match = await _matchRepository.GetByGuidAsync(matchGuid, ct);
        if (match is null)
        {
            _logger.LogWarning("Match {MatchGuid} not found", matchGuid);
            return;
        }

        // The cloud match row is created by outbox/match-sync.
        // Wait until it lands so every file upload intent points at an existing server match.
        if (!match.CloudSync.IsMetadataSynced)
        {
            _logger.LogDebug("Match {MatchGuid} metadata not yet synced to cloud, skipping file uploads", matchGuid);
            return;
        }

        // Role filter is case-insensitive; files already uploaded, device-only, or missing on disk
        // are skipped, and an empty result just logs and returns.
        List<MatchFileInfo> files = match.Files
            .Where(f => !f.IsUploaded &&
                        !MatchFileRoles.StaysOnDevice(f.Role) &&
                        File.Exists(f.LocalPath) &&
                        (roles == null || roles.Contains(f.Role, StringComparer.OrdinalIgnoreCase)))
            .ToList();

        if (files.Count == 0)
        {
            _logger.LogDebug("No files to upload for match {MatchGuid}", matchGuid);
            return;
        }

        _logger.LogInformation("Found {Count} files to upload for match {MatchGuid}", files.Count, matchGuid);

        foreach (MatchFileInfo file in files)
        {
            await TryEnqueueUploadAsync(matchGuid, file.Role, file.LocalPath, file.SizeBytes, file.Checksum, forConsumer, ct);
        }
    }

    /// <summary>
    /// The reconciliation sweep's work: for matches the server already holds,
    /// enqueues uploads for their unuploaded files that have no upload queued.
    /// </summary>
    /// <param name="maxEntries">Caps the number of new entries enqueued in one pass.</param>
    /// <returns>The number of new upload entries enqueued this pass.</returns>
    public async Task<int> PlanStalledUploadsAsync(int ownerLocalUserId, int maxEntries, CancellationToken ct = default)
    {
        // Same gate as PlanFileUploadsAsync: under local-only storage, no
        // background uploads are planned.
        if (_cloudStorage is not null && !await _cloudStorage.KeepLibraryCopyAsync(ct))
        {
            return 0;
        }

        IReadOnlyList<UnuploadedMatchFile> unuploaded =
            await _matchRepository.GetUnuploadedFilesOfSyncedMatchesAsync(ownerLocalUserId, ct);

        int planned = 0;
        foreach (UnuploadedMatchFile file in unuploaded)
        {
            // The cap counts only entries actually enqueued, not files examined; cancellation ends
            // the pass early and returns the count so far.
            if (planned >= maxEntries || ct.IsCancellationRequested)
            {
                break;
            }

            if (!File.Exists(file.LocalPath))
            {
                continue;
            }

            Guid correlationId = GenerateFileCorrelationId(file.MatchGuid, file.Role);
            // A file whose latest upload failed is left alone: this sweep
            // fills gaps, it does not override a failure.
            OutboxEntry? latest = await _outboxRepository.GetLatestEntryAsync("file", correlationId, ct);
            // A missing latest entry (null) is not Failed, so a file never queued gets planned.
            if (latest?.Status == OutboxStatus.Failed)
            {
                continue;
            }

            // This sweep is not planning for a waiting analysis or share.
            if (await TryEnqueueUploadAsync(file.MatchGuid, file.Role, file.LocalPath, file.SizeBytes, file.Checksum, forConsumer: false, ct))
            {
                planned++;
            }
        }

        if (planned > 0)
        {
            _logger.LogInformation(
                "Re-planned {Count} upload(s) of matches already on the server that had no upload queued (local user {LocalUserId})",
                planned, ownerLocalUserId);
        }

        return planned;
    }

    /// <returns>True if a new upload entry was queued, false if one already existed or the file stays local.</returns>
    private async Task<bool> TryEnqueueUploadAsync(
        Guid matchGuid,
        string role,
        string localPath,
        long sizeBytes,
        string checksum,
        bool forConsumer,
        CancellationToken ct)
    {
        // StaysOnDevice decides here so no caller has to remember to guard the
        // call.
        if (MatchFileRoles.StaysOnDevice(role))
        {
            _logger.LogDebug("File {Role} for match {MatchGuid} stays on this PC; no upload queued", role, matchGuid);
            return false;
        }

        // Errors are logged and reported as false, so the sweep's count never includes a failed
        // enqueue.
        try
        {
            Guid fileCorrelationGuid = GenerateFileCorrelationId(matchGuid, role);
            // Same idempotency check as for matches, keyed by the derived (match, role) guid, so a
            // second plan for the same file is a no-op.
            if (await _outboxRepository.HasActiveEntryAsync("file", fileCorrelationGuid, ct))
            {
                _logger.LogDebug("File {Role} for match {MatchGuid} already has active outbox entry, skipping", role, matchGuid);
                return false;
            }

            var uploadPayload = new FileUploadPayload(
                matchGuid,
                role,
                localPath,
                sizeBytes,
                checksum,
                forConsumer);
            string payloadJson = JsonSerializer.Serialize(uploadPayload);

            OutboxEntry outboxEntry = new OutboxEntry
            {
                Id = Guid.NewGuid(),
                Type = "file",
                PayloadJson = payloadJson,
                Status = OutboxStatus.Pending,
                CorrelationGuid = fileCorrelationGuid,
                MatchGuid = matchGuid,
                CreatedAt = DateTime.UtcNow,
                RetryCount = 0
            };

            await _outboxRepository.EnqueueAsync(outboxEntry, ct);
            _logger.LogDebug("Enqueued file {Role} for match {MatchGuid}", role, matchGuid);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to enqueue file {Role} for match {MatchGuid}", role, matchGuid);
            return false;
        }
    }

    /// <summary>
    /// Deterministic guid for a (match, file role) pair: the idempotency key
    /// for a file's outbox row.
    /// </summary>
    internal static Guid GenerateFileCorrelationId(Guid matchGuid, string role)
    {
        // Role bytes are case-sensitive, so "Video" and "video" yield different keys even though
        // the role filter ignores case.
        byte[] matchBytes = matchGuid.ToByteArray();
        byte[] roleBytes = Encoding.UTF8.GetBytes(role);
        // Match bytes are always 16, so the boundary with the role bytes is fixed and two (match,
        // role) pairs cannot concatenate to the same input.
        byte[] combined = [.. matchBytes, .. roleBytes];

        using SHA256 sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(combined);

        byte[] guidBytes = new byte[16];
        // Only the first 16 of SHA-256's 32 bytes are kept; the same inputs always give the same
        // guid across runs.
        Array.Copy(hash, guidBytes, 16);
        return new Guid(guidBytes);
    }
}
