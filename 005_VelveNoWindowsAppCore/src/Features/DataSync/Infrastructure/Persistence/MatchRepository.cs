/*
 * Stores match records in a local EF Core database and converts between domain MatchRecord objects
 * and the local rows for users, matches, match files and analysis summaries. Every public method
 * creates its own context from the injected factory and disposes it on return, so calls share no
 * tracked entities. Read methods load match rows first, then fetch those matches' files and
 * summaries in batched queries keyed by MatchGuid and pass each group to MapToDomain. Writes
 * either insert a whole match inside one transaction or change flags with set-based
 * ExecuteUpdateAsync calls. Several of those calls recompute the match-level IsDataUploaded flag
 * from per-file upload state and skip device-only roles.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VelveNo.Models.DTO;
using VelveNo.Models.Matches;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;
using MatchFileInfo = VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models.MatchFileInfo;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Persistence;

/// <summary>
/// EF-backed implementation of <see cref="IMatchRepository"/>. Translates between
/// the domain MatchRecord aggregate and the local SQLite schema.
/// </summary>
public sealed class MatchRepository : IMatchRepository
{
    /// <summary>
    /// Optional logger; every log call uses the null-conditional operator, so passing no logger
    /// turns logging off without errors.
    /// </summary>
    private readonly ILogger<MatchRepository>? _logger;
    /// <summary>
    /// Each repository operation asks this factory for a fresh context, which keeps calls
    /// independent of each other.
    /// </summary>
    private readonly IDbContextFactory<LocalDbContext> _dbContextFactory;

    /// <summary>
    /// A null factory fails here with ArgumentNullException rather than on the first query; the
    /// logger may be omitted.
    /// </summary>
    public MatchRepository(
        IDbContextFactory<LocalDbContext> dbContextFactory,
        ILogger<MatchRepository>? logger = null)
    {
        _logger = logger;
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
    }

    /// <summary>
    /// Returns null when no match row has this MatchGuid. Otherwise it runs the user, file and
    /// summary lookups in the same context. If the owning user row is absent, the projected
    /// UserGuid comes back as default(Guid) and the record is still returned.
    /// </summary>
    public async Task<MatchRecord?> GetByGuidAsync(Guid matchGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        var localMatch = await db.Matches
            .AsNoTracking()
            .FirstOrDefaultAsync(m => m.MatchGuid == matchGuid, ct);

        if (localMatch is null)
            return null;

        // Resolve UserGuid from LocalUser
        var userGuid = await db.Users
            .AsNoTracking()
            .Where(u => u.Id == localMatch.LocalUserId)
            .Select(u => u.UserGuid)
            .FirstOrDefaultAsync(ct);

        // Loads every file row for the match, including device-only roles, so the domain record
        // sees all of its files.
        var files = await db.MatchFiles
            .AsNoTracking()
            .Where(f => f.MatchGuid == matchGuid)
            .ToListAsync(ct);

        // Only the first summary row found is used; a match without one maps to null statistics.
        var summary = await db.AnalysisSummaries
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.MatchGuid == matchGuid, ct);

        return MapToDomain(localMatch, userGuid, files, summary);
    }

    /// <summary>
    /// Resolves the cloud UserGuid to the local user row, then returns that user's matches, newest
    /// StartTime first.
    /// </summary>
    public async Task<IReadOnlyList<MatchRecord>> GetByUserAsync(Guid userGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        _logger?.LogDebug("Looking up user with UserGuid: {UserGuid}", userGuid);

        // UserGuid is the stable cloud contract. Integer local IDs are deliberately
        // not accepted here so callers never have to prove they understand the local
        // SQLite identity namespace.
        var user = await db.Users
            .FirstOrDefaultAsync(u => u.UserGuid == userGuid, ct);

        // An unknown UserGuid yields an empty list rather than an exception.
        if (user is null)
        {
            _logger?.LogWarning(
                "No user found with UserGuid: {UserGuid} - returning empty match list",
                userGuid);

            // This count serves only the debug log below and does not affect the result.
            var totalUsers = await db.Users.CountAsync(ct);
            _logger?.LogDebug("Total users in database: {TotalUsers}", totalUsers);

            return Array.Empty<MatchRecord>();
        }

        _logger?.LogDebug(
            "Found user with LocalUserId: {LocalUserId} for UserGuid: {UserGuid}",
            user.Id,
            userGuid);

        // The descending StartTime order is kept in the returned list, because the final Select
        // walks this list in order.
        var matches = await db.Matches
            .AsNoTracking()
            .Where(m => m.LocalUserId == user.Id)
            .OrderByDescending(m => m.StartTime)
            .ToListAsync(ct);

        _logger?.LogInformation(
            "Found {MatchCount} matches for user {LocalUserId} (UserGuid: {UserGuid})",
            matches.Count,
            user.Id,
            userGuid);

        // The Guid list is used by Contains in the next two queries, so files and summaries for
        // all matches are fetched in two round trips instead of two per match.
        var matchGuids = matches.Select(m => m.MatchGuid).ToList();

        var files = await db.MatchFiles
            .AsNoTracking()
            .Where(f => matchGuids.Contains(f.MatchGuid))
            .ToListAsync(ct);

        var summaries = await db.AnalysisSummaries
            .AsNoTracking()
            .Where(s => matchGuids.Contains(s.MatchGuid))
            .ToListAsync(ct);

        // Indexing a lookup with a missing key gives an empty sequence, so matches without files
        // map to an empty file list. ToDictionary throws ArgumentException if two summary rows
        // share a MatchGuid.
        var filesLookup = files.ToLookup(f => f.MatchGuid);
        var summariesDict = summaries.ToDictionary(s => s.MatchGuid);

        // Every match here belongs to the requested user, so the caller's userGuid is passed
        // straight through instead of being looked up again.
        return matches.Select(m => MapToDomain(
            m,
            userGuid,
            filesLookup[m.MatchGuid].ToList(),
            summariesDict.GetValueOrDefault(m.MatchGuid))).ToList();
    }

    /// <summary>
    /// The bound is inclusive: with sinceUtc 10:00:00, a match updated at exactly 10:00:00 is
    /// returned. Results are ordered oldest update first.
    /// </summary>
    public async Task<IReadOnlyList<MatchRecord>> GetUpdatedSinceAsync(DateTime sinceUtc, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        var matches = await db.Matches
            .AsNoTracking()
            .Where(m => m.UpdatedAtUtc >= sinceUtc)
            .OrderBy(m => m.UpdatedAtUtc)
            .ToListAsync(ct);

        // The distinct owner ids of the loaded matches are resolved to UserGuids in one query.
        var userIds = matches.Select(m => m.LocalUserId).Distinct().ToList();
        var users = await db.Users
            .AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToListAsync(ct);

        // Keys are user primary keys, so ToDictionary cannot meet duplicates here.
        var userGuidsByLocalId = users.ToDictionary(u => u.Id, u => u.UserGuid);

        // Matches whose owner row is missing are dropped. For example, 5 matches with 1 orphan
        // return 4 and log a count of 1.
        var matchesWithValidUsers = matches.Where(m => userGuidsByLocalId.ContainsKey(m.LocalUserId)).ToList();
        if (matchesWithValidUsers.Count < matches.Count)
        {
            _logger?.LogWarning(
                "GetUpdatedSinceAsync: Filtered out {Count} matches with missing user records",
                matches.Count - matchesWithValidUsers.Count);
        }

        matches = matchesWithValidUsers;
        var matchGuids = matches.Select(m => m.MatchGuid).ToList();

        var files = await db.MatchFiles
            .AsNoTracking()
            .Where(f => matchGuids.Contains(f.MatchGuid))
            .ToListAsync(ct);

        var summaries = await db.AnalysisSummaries
            .AsNoTracking()
            .Where(s => matchGuids.Contains(s.MatchGuid))
            .ToListAsync(ct);

        var filesLookup = files.ToLookup(f => f.MatchGuid);
        var summariesDict = summaries.ToDictionary(s => s.MatchGuid);

        // After the filter every LocalUserId is in the dictionary, so GetValueOrDefault always
        // finds a real UserGuid here.
        return matches.Select(m => MapToDomain(
            m,
            userGuidsByLocalId.GetValueOrDefault(m.LocalUserId),
            filesLookup[m.MatchGuid].ToList(),
            summariesDict.GetValueOrDefault(m.MatchGuid))).ToList();
    }

    /// <summary>
    /// Takes the local integer user id and returns that owner's matches whose metadata has not been
    /// marked synced, oldest StartTime first.
    /// </summary>
    public async Task<IReadOnlyList<MatchRecord>> GetMetadataUnsyncedAsync(
        int ownerLocalUserId,
        CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        var matches = await db.Matches
            .AsNoTracking()
            .Where(m => m.LocalUserId == ownerLocalUserId)
            .Where(m => !m.IsRecordSynced)
            .OrderBy(m => m.StartTime)
            .ToListAsync(ct);

        // All matches share one owner, so this list holds at most one id. If that user row is
        // missing, the filter below drops every match.
        var userIds = matches.Select(m => m.LocalUserId).Distinct().ToList();
        var users = await db.Users
            .AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToListAsync(ct);

        var userGuidsByLocalId = users.ToDictionary(u => u.Id, u => u.UserGuid);

        var matchesWithValidUsers = matches
            .Where(m => userGuidsByLocalId.ContainsKey(m.LocalUserId))
            .ToList();
        if (matchesWithValidUsers.Count < matches.Count)
        {
            _logger?.LogWarning(
                "GetMetadataUnsyncedAsync: Filtered out {Count} matches with missing user records",
                matches.Count - matchesWithValidUsers.Count);
        }

        matches = matchesWithValidUsers;
        var matchGuids = matches.Select(m => m.MatchGuid).ToList();

        var files = await db.MatchFiles
            .AsNoTracking()
            .Where(f => matchGuids.Contains(f.MatchGuid))
            .ToListAsync(ct);

        var summaries = await db.AnalysisSummaries
            .AsNoTracking()
            .Where(s => matchGuids.Contains(s.MatchGuid))
            .ToListAsync(ct);

        var filesLookup = files.ToLookup(f => f.MatchGuid);
        var summariesDict = summaries.ToDictionary(s => s.MatchGuid);

        return matches.Select(m => MapToDomain(
            m,
            userGuidsByLocalId.GetValueOrDefault(m.LocalUserId),
            filesLookup[m.MatchGuid].ToList(),
            summariesDict.GetValueOrDefault(m.MatchGuid))).ToList();
    }

    /// <summary>
    /// Counts the owner's matches per stored game key; the grouping runs in the database.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, int>> CountByGameAsync(int ownerLocalUserId, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        // Group by the stored game key and merge the counts with ordinal comparison.
        var grouped = await db.Matches
            .AsNoTracking()
            .Where(m => m.LocalUserId == ownerLocalUserId)
            .GroupBy(m => m.Game)
            .Select(g => new { Game = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // The ordinal comparer treats keys as case-sensitive, so "apex" and "Apex" stay separate
        // entries.
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in grouped)
        {
            // A null game and a stored "Unknown" both land on the key "Unknown". The addition
            // merges them: 3 null rows plus 2 "Unknown" rows give "Unknown" = 5.
            var key = row.Game ?? "Unknown";
            result[key] = result.GetValueOrDefault(key) + row.Count;
        }
        return result;
    }

    /// <summary>
    /// Files of the owner's metadata-synced matches that are not uploaded yet, leaving out
    /// device-only roles. Newest match first, then by role.
    /// </summary>
    public async Task<IReadOnlyList<UnuploadedMatchFile>> GetUnuploadedFilesOfSyncedMatchesAsync(
        int ownerLocalUserId,
        CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        // The device-only role list is passed into the query and matched with Contains, so those
        // roles are excluded inside the database query.
        var deviceOnly = DeviceOnlyRoles;
        // Joins files to their match on MatchGuid and keeps files that are not yet uploaded,
        // belong to the owner and sit on a match whose metadata is synced. Ordering is by match
        // StartTime descending, then by role as the database compares strings.
        var rows = await db.MatchFiles
            .AsNoTracking()
            .Join(
                db.Matches.AsNoTracking(),
                f => f.MatchGuid,
                m => m.MatchGuid,
                (f, m) => new { f, m })
            .Where(x => x.m.LocalUserId == ownerLocalUserId
                && x.m.IsRecordSynced
                && !x.f.IsUploaded
                && !deviceOnly.Contains(x.f.Role))
            .OrderByDescending(x => x.m.StartTime)
            .ThenBy(x => x.f.Role)
            .Select(x => new
            {
                x.f.MatchGuid,
                x.f.Role,
                x.f.LocalPath,
                x.f.SizeBytes,
                x.f.ChecksumSha256
            })
            .ToListAsync(ct);

        // Nulls are replaced after materialization: a missing size becomes 0 and a missing
        // checksum becomes an empty string.
        return rows
            .Select(r => new UnuploadedMatchFile(
                r.MatchGuid,
                r.Role,
                r.LocalPath,
                r.SizeBytes ?? 0,
                r.ChecksumSha256 ?? string.Empty))
            .ToList();
    }

    /// <summary>
    /// Insert-only: if the MatchGuid already exists, nothing is written, so changes to an existing
    /// record are not saved through this method. The existence check runs before the transaction
    /// starts.
    /// </summary>
    public async Task SaveAsync(MatchRecord record, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        // Skip insert if this MatchGuid already exists.
        var alreadyExists = await db.Matches.AnyAsync(m => m.MatchGuid == record.MatchGuid, ct);
        // Repeated saves of the same match are therefore no-ops that only log.
        if (alreadyExists)
        {
            _logger?.LogDebug(
                "Match {MatchGuid} already exists locally - not inserted again",
                record.MatchGuid);
            return;
        }

        // Use a transaction to ensure atomicity
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        // The user check and all inserts share one transaction, so a failure leaves neither the
        // match nor any of its files or summary behind.
        try
        {
            var user = await db.Users
                .FirstOrDefaultAsync(u => u.UserGuid == record.UserGuid, ct);

            // The record's UserGuid must match an existing local user. Otherwise this exception is
            // caught below, the transaction is rolled back and the exception is rethrown.
            if (user is null)
                throw new InvalidOperationException($"User {record.UserGuid} not found");

            // The match row gets the local integer user id resolved above, not the cloud Guid.
            var localMatch = MapToDataLayer(record, user.Id);
            await db.Matches.AddAsync(localMatch, ct);

            foreach (var file in record.Files)
            {
                // An empty BlobName is stored as null, and a default CreatedAt is replaced with
                // the current UTC time.
                var localFile = new LocalMatchFile
                {
                    MatchGuid = record.MatchGuid,
                    Role = file.Role,
                    LocalPath = file.LocalPath,
                    SizeBytes = file.SizeBytes,
                    ChecksumSha256 = file.Checksum,
                    IsUploaded = file.IsUploaded,
                    BlobName = string.IsNullOrEmpty(file.BlobName) ? null : file.BlobName,
                    IsLibraryCopy = file.IsLibraryCopy,
                    DurationMs = file.DurationMs,
                    CreatedAtUtc = file.CreatedAt != default ? file.CreatedAt : DateTime.UtcNow,
                    UpdatedAtUtc = DateTime.UtcNow
                };
                await db.MatchFiles.AddAsync(localFile, ct);
            }

            // A summary row is written only when statistics exist and report HasAnalysis;
            // otherwise the match has no summary row.
            if (record.Statistics is not null && record.Statistics.HasAnalysis)
            {
                var summary = new LocalAnalysisSummary
                {
                    MatchGuid = record.MatchGuid,
                    DurationMs = record.Statistics.DurationMs,
                    Kills = record.Statistics.Kills,
                    Deaths = record.Statistics.Deaths,
                    Assists = record.Statistics.Assists,
                    AccuracyPct = record.Statistics.AccuracyPct,
                    PrimaryWeapon = record.Statistics.PrimaryWeapon,
                    UpdatedAtUtc = DateTime.UtcNow
                };
                await db.AnalysisSummaries.AddAsync(summary, ct);
            }

            // One SaveChangesAsync writes the match, files and summary together, and the commit
            // follows only when it succeeds.
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch
        {
            // Rolls back, then rethrows with a bare throw so the caller sees the original
            // exception and stack.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Sets the flag with a set-based update without loading the entity. An unknown MatchGuid
    /// updates zero rows and raises no error. Bumping UpdatedAtUtc makes the match visible again to
    /// GetUpdatedSinceAsync.
    /// </summary>
    public async Task MarkMetadataSyncedAsync(Guid matchGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        var now = DateTime.UtcNow;
        await db.Matches
            .Where(m => m.MatchGuid == matchGuid)
            .ExecuteUpdateAsync(s => s
                .SetProperty(m => m.IsRecordSynced, true)
                .SetProperty(m => m.UpdatedAtUtc, now),
                ct);
    }

    /// <summary>
    /// Marks one role's file as uploaded and returns true only when this update left no uploadable
    /// file of the match pending, in which case the match is also flagged IsDataUploaded.
    /// </summary>
    public async Task<bool> MarkFileUploadedAsync(
        Guid matchGuid,
        string role,
        string blobName,
        bool isLibraryCopy,
        CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        var now = DateTime.UtcNow;
        // Holds the number of file rows matched by MatchGuid and role; zero means no such file
        // exists.
        var updated = await db.MatchFiles
            .Where(f => f.MatchGuid == matchGuid && f.Role == role)
            .ExecuteUpdateAsync(s => s
                .SetProperty(f => f.IsUploaded, true)
                .SetProperty(f => f.BlobName, blobName)
                .SetProperty(f => f.IsLibraryCopy, isLibraryCopy)
                .SetProperty(f => f.UpdatedAtUtc, now),
                ct);

        var deviceOnly = DeviceOnlyRoles;
        // The && short-circuits, so when no file row matched, the remaining-files query is skipped
        // and the result is false. Example: roles A and B where B is device-only; uploading A
        // leaves nothing pending, so the result is true.
        var allUploaded = updated > 0 &&
            !await db.MatchFiles
                .AnyAsync(f => f.MatchGuid == matchGuid && !f.IsUploaded && !deviceOnly.Contains(f.Role), ct);

        if (allUploaded)
        {
            // The !IsDataUploaded filter makes this a no-op when the match is already flagged. The
            // method still returns true in that case.
            await db.Matches
                .Where(m => m.MatchGuid == matchGuid && !m.IsDataUploaded)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(m => m.IsDataUploaded, true)
                    .SetProperty(m => m.UpdatedAtUtc, now),
                    ct);
        }

        // If anything above throws, the transaction is disposed without commit, so EF rolls it
        // back and the file update is undone.
        await transaction.CommitAsync(ct);

        return allUploaded;
    }

    /// <summary>
    /// Flags the match as data-uploaded only when its metadata is synced, it is not already
    /// flagged, at least one file is uploaded and no non-device-only file is pending. Returns
    /// whether this call set the flag.
    /// </summary>
    public async Task<bool> MarkFilesSyncedIfCompleteAsync(Guid matchGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        await using var transaction = await db.Database.BeginTransactionAsync(ct);

        var deviceOnly = DeviceOnlyRoles;
        // False when the match is missing, its metadata is unsynced or it is already flagged; the
        // later checks then short-circuit.
        var metadataSynced = await db.Matches
            .AnyAsync(m => m.MatchGuid == matchGuid && m.IsRecordSynced && !m.IsDataUploaded, ct);

        // Requiring one uploaded file means a match with no files, or only device-only files, is
        // never marked by this method.
        var hasAtLeastOneFile = metadataSynced &&
            await db.MatchFiles.AnyAsync(
                f => f.MatchGuid == matchGuid && f.IsUploaded,
                ct);

        var allFilesSynced = hasAtLeastOneFile &&
            !await db.MatchFiles.AnyAsync(
                f => f.MatchGuid == matchGuid && !f.IsUploaded && !deviceOnly.Contains(f.Role),
                ct);

        // The result is true only when the update actually changed a row, so a concurrent caller
        // that flagged it first yields false here.
        var marked = allFilesSynced &&
            await db.Matches
                .Where(m => m.MatchGuid == matchGuid && !m.IsDataUploaded)
                .ExecuteUpdateAsync(
                    s => s.SetProperty(m => m.IsDataUploaded, true)
                          .SetProperty(m => m.UpdatedAtUtc, DateTime.UtcNow),
                    ct) > 0;

        await transaction.CommitAsync(ct);

        return marked;
    }

    /// <summary>
    /// Fills EndingSR only when it is still null, so an existing value is never overwritten.
    /// Returns false when a value was already set or the match does not exist.
    /// </summary>
    public async Task<bool> SetEndingSrIfNullAsync(
        Guid matchGuid,
        int endingSr,
        CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;
        var updated = await db.Matches
            .Where(m => m.MatchGuid == matchGuid && m.EndingSR == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(m => m.EndingSR, endingSr)
                .SetProperty(m => m.UpdatedAtUtc, now),
                ct);
        return updated > 0;
    }

    public async Task ApplyCloudMetadataAsync(MatchDto cloudMatch, CancellationToken ct = default)
    {
        // A null DTO fails fast before a context is created.
        ArgumentNullException.ThrowIfNull(cloudMatch);

        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var now = DateTime.UtcNow;
        // A positive server Id counts as proof the record exists in the cloud; Id 0 leaves the
        // local sync flag unchanged.
        var onServer = cloudMatch.Id > 0;

        // Values are copied into locals so the update expression captures plain values instead of
        // reading from the DTO.
        var lobbyType = cloudMatch.LobbyType;
        var startingSr = cloudMatch.StartingSr;
        var endingSr = cloudMatch.EndingSr;
        var mapName = cloudMatch.MapName;
        var gameMode = cloudMatch.GameMode;
        var matchResult = cloudMatch.MatchResult;
        var modeId = cloudMatch.ModeId;
        // The local variant is replaced only when the cloud sends a ModeVariant or an IsHardcore
        // value; with both absent, the stored variant is kept.
        var cloudSetsVariant = cloudMatch.ModeVariant != null || cloudMatch.IsHardcore.HasValue;
        var modeVariant = MatchModeVariants.FromDto(cloudMatch.ModeVariant, cloudMatch.IsHardcore);
        var externalMatchId = cloudMatch.ExternalMatchId;
        var firstFrameWgc = cloudMatch.FirstFrameTimestampWgc;
        var firstFrameController = cloudMatch.FirstFrameTimestampController;
        var telemetryJson = cloudMatch.TelemetryJson;

        // Lobby, SRs, map, mode and result are overwritten unconditionally, even with nulls. Mode
        // id, variant, external id and first-frame stamps take the cloud value only when it is
        // non-null. TelemetryJson keeps the local value when one exists. IsRecordSynced can only
        // move to true. An unknown MatchGuid updates no rows.
        await db.Matches
            .Where(m => m.MatchGuid == cloudMatch.MatchGuid)
            .ExecuteUpdateAsync(s => s
                .SetProperty(m => m.LobbyType, lobbyType)
                .SetProperty(m => m.StartingSR, startingSr)
                .SetProperty(m => m.EndingSR, endingSr)
                .SetProperty(m => m.MapName, mapName)
                .SetProperty(m => m.GameMode, gameMode)
                .SetProperty(m => m.MatchResult, matchResult)
                .SetProperty(m => m.ModeId, m => modeId ?? m.ModeId)
                .SetProperty(m => m.ModeVariant, m => cloudSetsVariant ? modeVariant : m.ModeVariant)
                .SetProperty(m => m.ExternalMatchId, m => externalMatchId ?? m.ExternalMatchId)
                .SetProperty(m => m.FirstFrameTimestampWgc, m => firstFrameWgc ?? m.FirstFrameTimestampWgc)
                .SetProperty(m => m.FirstFrameTimestampController, m => firstFrameController ?? m.FirstFrameTimestampController)
                .SetProperty(m => m.TelemetryJson, m => m.TelemetryJson ?? telemetryJson)
                .SetProperty(m => m.IsRecordSynced, m => onServer || m.IsRecordSynced)
                .SetProperty(m => m.UpdatedAtUtc, now),
                ct);
    }

    /// <summary>
    /// Points an existing file row at a new local path and size. Upload flags and UpdatedAtUtc are
    /// left untouched. Returns false when no row matches the match and role.
    /// </summary>
    public async Task<bool> RelinkLocalFileAsync(
        Guid matchGuid,
        string role,
        string localPath,
        long sizeBytes,
        CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        var updated = await db.MatchFiles
            .Where(f => f.MatchGuid == matchGuid && f.Role == role)
            .ExecuteUpdateAsync(s => s
                .SetProperty(f => f.LocalPath, localPath)
                .SetProperty(f => f.SizeBytes, sizeBytes),
                ct);

        return updated > 0;
    }

    /// <summary>
    /// Loads the match as a tracked entity and removes it; a missing match makes the call a no-op.
    /// </summary>
    public async Task DeleteAsync(Guid matchGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        var match = await db.Matches.FirstOrDefaultAsync(m => m.MatchGuid == matchGuid, ct);
        if (match is not null)
        {
            db.Matches.Remove(match);
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// A missing match gives default(bool), so unknown Guids report false.
    /// </summary>
    public async Task<bool> IsProtectedAsync(Guid matchGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);

        return await db.Matches
            .AsNoTracking()
            .Where(m => m.MatchGuid == matchGuid)
            .Select(m => m.IsProtected)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Builds the domain aggregate from already-loaded rows; the caller supplies the resolved
    /// UserGuid and the match's file and summary rows.
    /// </summary>
    private MatchRecord MapToDomain(
        LocalMatch localMatch,
        Guid userGuid,
        List<LocalMatchFile> files,
        LocalAnalysisSummary? summary)
    {
        var syncState = new CloudSyncState
        {
            IsMetadataSynced = localMatch.IsRecordSynced,
            AreFilesSynced = localMatch.IsDataUploaded,
            UpdatedAt = localMatch.UpdatedAtUtc
        };

        // Null sizes map to 0 and null checksums to empty strings, matching the unuploaded-file
        // projection above.
        var fileInfos = files.Select(f => new MatchFileInfo(
            role: f.Role,
            localPath: f.LocalPath,
            blobName: f.BlobName,
            sizeBytes: f.SizeBytes ?? 0,
            checksum: f.ChecksumSha256 ?? string.Empty,
            isUploaded: f.IsUploaded)
        {
            CreatedAt = f.CreatedAtUtc,
            IsLibraryCopy = f.IsLibraryCopy,
            DurationMs = f.DurationMs
        }).ToList();

        MatchStats? stats = null;
        if (summary is not null)
        {
            // A summary without its own duration falls back to the duration stored on the match
            // row.
            stats = new MatchStats
            {
                DurationMs = summary.DurationMs ?? localMatch.DurationMs,
                Kills = summary.Kills,
                Deaths = summary.Deaths,
                Assists = summary.Assists,
                AccuracyPct = summary.AccuracyPct,
                PrimaryWeapon = summary.PrimaryWeapon
            };
        }

        var metadata = new MatchMetadata
        {
            InputType = localMatch.InputType,
            ControllerName = localMatch.ControllerName,
            DurationMs = localMatch.DurationMs,
            ExternalMatchId = localMatch.ExternalMatchId,
            FirstFrameTimestampWgc = localMatch.FirstFrameTimestampWgc,
            FirstFrameTimestampController = localMatch.FirstFrameTimestampController
        };

        // A null stored game becomes "Unknown", the same key CountByGameAsync uses for null games.
        return MatchRecord.Reconstitute(
            matchGuid: localMatch.MatchGuid,
            userGuid: userGuid,
            startTime: localMatch.StartTime,
            game: localMatch.Game ?? "Unknown",
            recordingSettingsJson: localMatch.RecordingSettingsJson,
            syncState: syncState,
            statistics: stats,
            files: fileInfos,
            lobbyType: localMatch.LobbyType,
            startingSR: localMatch.StartingSR,
            endingSR: localMatch.EndingSR,
            mapName: localMatch.MapName,
            gameMode: localMatch.GameMode,
            matchResult: localMatch.MatchResult,
            teamScore: localMatch.TeamScore,
            opposingTeamScore: localMatch.OpposingTeamScore,
            metadata: metadata,
            modeId: localMatch.ModeId,
            telemetryJson: localMatch.TelemetryJson,
            modeVariant: localMatch.ModeVariant,
            privateGameCode: localMatch.PrivateGameCode,
            endedByHost: localMatch.EndedByHost,
            lobbyBots: localMatch.LobbyBots);
    }

    /// <summary>
    /// Builds the match row for insertion. Duration comes from metadata first and from statistics
    /// when metadata has none. UpdatedAtUtc is stamped with the current time instead of being
    /// copied from the record.
    /// </summary>
    private static LocalMatch MapToDataLayer(MatchRecord record, int localUserId)
    {
        return new LocalMatch
        {
            MatchGuid = record.MatchGuid,
            LocalUserId = localUserId,
            StartTime = record.StartTime,
            Game = record.Game,
            LobbyType = record.LobbyType,
            StartingSR = record.StartingSR,
            EndingSR = record.EndingSR,
            MapName = record.MapName,
            GameMode = record.GameMode,
            ModeId = record.ModeId,
            ModeVariant = record.ModeVariant,
            PrivateGameCode = record.PrivateGameCode,
            EndedByHost = record.EndedByHost,
            LobbyBots = record.LobbyBots,
            MatchResult = record.MatchResult,
            TeamScore = record.TeamScore,
            OpposingTeamScore = record.OpposingTeamScore,
            InputType = record.Metadata.InputType,
            ControllerName = record.Metadata.ControllerName,
            DurationMs = record.Metadata.DurationMs ?? record.Statistics?.DurationMs,
            ExternalMatchId = record.Metadata.ExternalMatchId,
            FirstFrameTimestampWgc = record.Metadata.FirstFrameTimestampWgc,
            FirstFrameTimestampController = record.Metadata.FirstFrameTimestampController,
            IsRecordSynced = record.SyncState.IsMetadataSynced,
            IsDataUploaded = record.SyncState.AreFilesSynced,
            RecordingSettingsJson = record.RecordingSettingsJson,
            TelemetryJson = record.TelemetryJson,
            UpdatedAtUtc = DateTime.UtcNow
        };
    }

    // Roles from the MatchFileRoles registry that stay on the device and are never uploaded.
    private static readonly List<string> DeviceOnlyRoles = MatchFileRoles.DeviceOnly.ToList();
}
