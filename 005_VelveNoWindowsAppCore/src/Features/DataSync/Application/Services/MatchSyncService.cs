using System.Globalization;
using VelveNo.Models.DTO;
using VelveNo.Models.Matches;
using VelveNo.WindowsApp.Core.Features.Auth.Application;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Service for syncing match data between local storage and cloud.
/// Implements two-phase sync: metadata first, then file uploads.
/// </summary>
public sealed class MatchSyncService : IMatchSyncService
{
    private readonly ISyncPlanner _syncPlanner;
    private readonly IMatchRepository _matchRepository;
    private readonly IMatchApiClient _matchApiClient;
    private readonly ICatalogProvider _catalogProvider;
    private readonly IDbContextFactory<LocalDbContext> _dbContextFactory;
    private readonly ICurrentUserService _currentUser;
    private readonly ISyncOwner _syncOwner;
    private readonly ILogger<MatchSyncService> _logger;

    public MatchSyncService(
        ISyncPlanner syncPlanner,
        IMatchRepository matchRepository,
        IMatchApiClient matchApiClient,
        ICatalogProvider catalogProvider,
        IDbContextFactory<LocalDbContext> dbContextFactory,
        ICurrentUserService currentUser,
        ISyncOwner syncOwner,
        ILogger<MatchSyncService> logger)
    {
        _syncPlanner = syncPlanner ?? throw new ArgumentNullException(nameof(syncPlanner));
        _matchRepository = matchRepository ?? throw new ArgumentNullException(nameof(matchRepository));
        _matchApiClient = matchApiClient ?? throw new ArgumentNullException(nameof(matchApiClient));
        _catalogProvider = catalogProvider ?? throw new ArgumentNullException(nameof(catalogProvider));
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _currentUser = currentUser ?? throw new ArgumentNullException(nameof(currentUser));
        _syncOwner = syncOwner ?? throw new ArgumentNullException(nameof(syncOwner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task SyncMatchAsync(Guid matchGuid, CancellationToken ct = default)
    {
        _logger.LogInformation("Syncing match {MatchGuid} to cloud", matchGuid);

        // A missing match is logged and ignored, not thrown, so callers can pass stale GUIDs.
        var match = await _matchRepository.GetByGuidAsync(matchGuid, ct);
        if (match is null)
        {
            _logger.LogWarning("Match {MatchGuid} not found", matchGuid);
            return;
        }

        // Phase 1: Sync metadata if not already synced
        if (!match.CloudSync.IsMetadataSynced)
        {
            // This call plans metadata sync for every pending match, not just this one. The GUID
            // only decides whether the call is needed.
            await _syncPlanner.PlanMatchSyncAsync(ct);
            _logger.LogDebug("Match metadata sync planned for {MatchGuid}", matchGuid);
        }
        else
        {
            _logger.LogDebug("Match {MatchGuid} metadata already synced", matchGuid);
        }

        // Phase 2: Plan file uploads
        await _syncPlanner.PlanFileUploadsAsync(matchGuid, ct);
    }

    /// <inheritdoc />
    public async Task SyncAllPendingAsync(CancellationToken ct = default)
    {
        _logger.LogInformation("Syncing all pending matches");

        // Find matches with pending sync
        await _syncPlanner.PlanMatchSyncAsync(ct);

        // Then plan uploads for metadata-synced matches owned by the current user only.
        var owner = await _syncOwner.GetCurrentAsync(ct);
        if (owner is null)
        {
            _logger.LogInformation("No signed-in local user; no uploads planned");
            return;
        }
        // Only matches updated in the last 30 days are checked for uploads. Older metadata-synced
        // matches get no file uploads planned from here.
        var updatedMatches = await _matchRepository.GetUpdatedSinceAsync(
            DateTime.UtcNow.AddDays(-30), ct); // Last 30 days

        // Matches owned by other local users are skipped, so one account never uploads another
        // account's files.
        foreach (var match in updatedMatches.Where(m =>
                     m.CloudSync.IsMetadataSynced && m.UserGuid == owner.UserGuid))
        {
            if (ct.IsCancellationRequested) break;
            await _syncPlanner.PlanFileUploadsAsync(match.MatchGuid, ct);
        }

        _logger.LogInformation("Sync planning completed");
    }

    /// <inheritdoc />
    public async Task PullFromCloudAsync(DateTime? since = null, CancellationToken ct = default)
    {
        _logger.LogInformation("Pulling matches from cloud (since: {Since})", since);

        try
        {
            // Get sync cursor (last pull timestamp, filtered by authenticated user)
            var cursor = since ?? await GetLastPullTimestampAsync(ct);
            _logger.LogDebug("Using cursor: {Cursor}", cursor);
            
            // Fetch matches from cloud
            var cloudMatches = await _matchApiClient.GetMatchesAsync(cursor, ct);

            // On an empty page the cursor is left unchanged and nothing is saved.
            if (cloudMatches.Count == 0)
            {
                _logger.LogDebug("No new matches from cloud");
                return;
            }

            _logger.LogInformation("Received {MatchCount} matches from cloud", cloudMatches.Count);

            // Track max updated_at to update cursor
            var maxUpdatedAt = cursor;
            var mergeFailed = false;

            // Merge cloud matches into local storage
            foreach (var cloudMatch in cloudMatches)
            {
                // Breaking on cancellation still falls through to the cursor save, which gets ct
                // and may then throw OperationCanceledException.
                if (ct.IsCancellationRequested)
                    break;

                try
                {
                    await MergeCloudMatchAsync(cloudMatch, ct);
                    
                    // The cursor only moves forward past matches that merged without error. If any
                    // match in the page fails, the cursor is kept so the page is fetched again.
                    if (cloudMatch.UpdatedAtUtc.HasValue && cloudMatch.UpdatedAtUtc.Value > maxUpdatedAt)
                    {
                        maxUpdatedAt = cloudMatch.UpdatedAtUtc.Value;
                    }
                }
                catch (Exception ex)
                {
                    // One bad match is logged and skipped so the rest of the page still merges.
                    _logger.LogError(ex, "Failed to merge cloud match {MatchGuid}", cloudMatch.MatchGuid);
                    mergeFailed = true;
                }
            }

            // Update cursor for next pull
            if (mergeFailed)
                maxUpdatedAt = cursor;
            await SaveLastPullTimestampAsync(maxUpdatedAt, ct);

            _logger.LogInformation("Pull sync completed. Updated cursor to {Cursor}", maxUpdatedAt);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to pull from cloud");
            // Rethrown after logging, so the caller sees fetch and cursor-save failures. Per-match
            // failures are swallowed above.
            throw;
        }
    }

    /// <summary>
    /// Merges a cloud match into local storage using last-write-wins strategy.
    /// New cloud matches are imported; existing ones are updated only when the cloud copy is newer.
    /// </summary>
    private async Task MergeCloudMatchAsync(MatchDto cloudMatch, CancellationToken ct)
    {
        // Cloud returns display names; the local domain (and its title->ID map
        // name/mode matching) and the catalog lookups all key off catalog IDs.
        ResolveCloudMetadataToEntityIds(cloudMatch);

        // Check if match exists locally
        var localMatch = await _matchRepository.GetByGuidAsync(cloudMatch.MatchGuid, ct);

        if (localMatch is null)
        {
            // New match from cloud - import it
            _logger.LogInformation("Creating new local match from cloud: {MatchGuid}", cloudMatch.MatchGuid);
            
            var newRecord = MatchRecord.FromDto(cloudMatch);
            await _matchRepository.SaveAsync(newRecord, ct);
        }
        else
        {
            _logger.LogDebug("Merging cloud match {MatchGuid} with local record", cloudMatch.MatchGuid);
            
            // last-write-wins strategy
            if (cloudMatch.UpdatedAtUtc > localMatch.UpdatedAtUtc)
            {
                _logger.LogDebug("Cloud version is newer, updating local match {MatchGuid}", cloudMatch.MatchGuid);
                
                // Cloud is newer - update local with cloud data
                await _matchRepository.ApplyCloudMetadataAsync(cloudMatch, ct);
            }
            else
            {
                _logger.LogDebug("Local version is newer or same, keeping local match {MatchGuid}", cloudMatch.MatchGuid);
                // Local is newer or same - keep local version
            }
        }
    }

    /// <summary>
    /// Replaces raw catalog display names on a cloud payload with the stable
    /// device-local catalog entity IDs the rest of the pipeline (and the
    /// title->ID map name/mode matching) works with. Unresolved values are
    /// left untouched so the stored name survives a catalog gap.
    /// </summary>
    private void ResolveCloudMetadataToEntityIds(MatchDto cloudMatch)
    {
        // A null game becomes an empty string so Resolve always gets a non-null game key.
        var game = cloudMatch.Game ?? string.Empty;

        if (!string.IsNullOrEmpty(cloudMatch.MapName))
        {
            var mapMatch = _catalogProvider.Resolve(
                cloudMatch.MapName, game, CatalogEntityKind.Map);
            if (mapMatch != null)
                cloudMatch.MapName = mapMatch.Id;
        }

        if (!string.IsNullOrEmpty(cloudMatch.GameMode))
        {
            var modeMatch = _catalogProvider.Resolve(
                cloudMatch.GameMode, game, CatalogEntityKind.Mode);
            if (modeMatch != null)
                cloudMatch.GameMode = modeMatch.Id;
        }
    }

    /// <summary>
    /// Gets last pull timestamp from sync cursor, filtered by authenticated user.
    /// </summary>
    private async Task<DateTime> GetLastPullTimestampAsync(CancellationToken ct)
    {
        if (_currentUser.CurrentUser == null)
        {
            _logger.LogWarning("[Sync] No authenticated user, using default cursor (30 days ago)");
            // With no signed-in user the pull falls back to a rolling 30-day window.
            return DateTime.UtcNow.AddDays(-30);
        }

        await using var dbContext = await _dbContextFactory.CreateDbContextAsync(ct);
        
        // The signed-in user's row, found by the Firebase UID the token carries.
        var userGuid = CurrentLocalUser.KeyOf(_currentUser.CurrentUser, null)!;
        var user = await dbContext.Users
            .AsNoTracking()
            .WhereKey(userGuid)
            .FirstOrDefaultAsync(ct);

        if (user == null || string.IsNullOrWhiteSpace(user.LastMatchSyncCursor))
        {
            _logger.LogDebug("[Sync] No cursor found for user {UserGuid}, using default (30 days ago)", userGuid);
            return DateTime.UtcNow.AddDays(-30);
        }

        // RoundtripKind keeps the Kind from the "O" format written by SaveLastPullTimestampAsync.
        // A UTC cursor such as "2024-05-01T10:00:00.0000000Z" reads back as UTC, not local time.
        if (DateTime.TryParse(user.LastMatchSyncCursor, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var cursor))
        {
            _logger.LogDebug("[Sync] Loaded cursor for user {UserGuid}: {Cursor}", userGuid, cursor);
            return cursor;
        }

        _logger.LogWarning("[Sync] Failed to parse cursor '{Cursor}' for user {UserGuid}, using default", 
            user.LastMatchSyncCursor, userGuid);
        // A cursor that cannot be parsed causes a re-pull of the last 30 days instead of an error.
        // Merges of already-known matches are harmless, because the last-write-wins check skips
        // copies that are not newer.
        return DateTime.UtcNow.AddDays(-30);
    }

    /// <summary>
    /// Saves last pull timestamp to sync cursor for the authenticated user.
    /// </summary>
    private async Task SaveLastPullTimestampAsync(DateTime timestamp, CancellationToken ct)
    {
        if (_currentUser.CurrentUser == null)
        {
            _logger.LogWarning("[Sync] No authenticated user, cannot save cursor");
            return;
        }

        await using var dbContext = await _dbContextFactory.CreateDbContextAsync(ct);
        
        var userGuid = CurrentLocalUser.KeyOf(_currentUser.CurrentUser, null)!;
        // A tracked query is needed here, unlike the read path, so that SaveChangesAsync persists
        // the change to the cursor.
        var user = await dbContext.Users
            .WhereKey(userGuid)
            .FirstOrDefaultAsync(ct);

        if (user == null)
        {
            _logger.LogError("[Sync] LocalUser not found for UserGuid {UserGuid}, cannot save cursor", userGuid);
            return;
        }

        // Round-trip "O" format, so GetLastPullTimestampAsync can parse it back losslessly with
        // RoundtripKind.
        user.LastMatchSyncCursor = timestamp.ToString("O");
        await dbContext.SaveChangesAsync(ct);
        
        _logger.LogDebug("[Sync] Saved cursor for user {UserGuid}: {Cursor}", userGuid, timestamp);
    }
}
