/*
 * Keeps one finalization row per match in the local database, with a status string that moves
 * through Recording, Running, Pending, Completed, Failed, TerminalFailed and Aborted. The
 * insert-only paths (recording start, orphan adoption) write only when the match has no row yet.
 * OpenRunningAsync and MarkAbortedAsync either create or update the row. The remaining mark
 * methods and the video checkpoint go through LoadForUpdateAsync and do nothing when the row is
 * missing. The table is the only shared state: each call opens and disposes its own context, and
 * ToRow converts stored entities into the read model returned to callers.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Infrastructure;

/// <summary>The durable finalization journal, one row per match.
/// Every operation opens its own context and touches exactly one match - no batch update -
/// so each operation only writes its own row.</summary>
public sealed class FinalizationJournalRepository : IFinalizationJournal
{
    /// <summary>
    /// A null naming policy makes the ContextJson keys match the declared property names of the
    /// context exactly.
    /// </summary>
    private static readonly JsonSerializerOptions ContextJsonOptions = new()
    {
        PropertyNamingPolicy = null,
    };

    private readonly IDbContextFactory<LocalDbContext> _dbContextFactory;
    private readonly IClock _clock;
    private readonly ILogger<FinalizationJournalRepository> _logger;

    public FinalizationJournalRepository(
        IDbContextFactory<LocalDbContext> dbContextFactory,
        IClock clock,
        ILogger<FinalizationJournalRepository> logger)
    {
        // Every dependency is required; a null argument throws at construction rather than on
        // first use.
        _dbContextFactory = dbContextFactory ?? throw new ArgumentNullException(nameof(dbContextFactory));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns null when the match has no row; the query does not track, because the entity is only
    /// mapped and never saved.
    /// </summary>
    public async Task<FinalizationJournalRow?> GetAsync(Guid matchGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var entity = await db.MatchFinalizations.AsNoTracking()
            .FirstOrDefaultAsync(f => f.MatchGuid == matchGuid, ct);
        return entity is null ? null : ToRow(entity);
    }

    /// <summary>
    /// Returns true only when this call inserted the Recording row; it returns false when the match
    /// already has a row of any status, and that row is not modified.
    /// </summary>
    public async Task<bool> BeginRecordingAsync(
        Guid matchGuid,
        Guid sessionGuid,
        Guid recordingGuid,
        InProgressRecording recording,
        int? ownerLocalUserId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(recording);

        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        // This check and the insert are separate round trips, so a concurrent insert can still
        // land in between; the catch below handles that case.
        if (await db.MatchFinalizations.AnyAsync(f => f.MatchGuid == matchGuid, ct))
        {
            _logger.LogDebug(
                "[FinalizationJournal] Match {MatchGuid} already has a row - the recording start leaves it as it is",
                matchGuid);
            return false;
        }

        // One timestamp feeds both fields, so a new row has CreatedAtUtc equal to UpdatedAtUtc.
        var now = _clock.UtcNow.UtcDateTime;
        // AttemptCount starts at 0 because no finalization has run yet; the first OpenRunningAsync
        // call raises it to 1.
        db.MatchFinalizations.Add(new LocalMatchFinalization
        {
            MatchGuid = matchGuid,
            SessionGuid = sessionGuid,
            RecordingGuid = recordingGuid,
            Status = "Recording",
            AttemptCount = 0,
            RecordingJson = recording.ToJson(),
            OwnerLocalUserId = ownerLocalUserId,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        });

        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // The primary key lost a race with a concurrent insert - not an error, the row is there.
            if (await RowExistsAsync(matchGuid, ct)) return false;
            // No row exists after the failed insert, so the update error has some other cause and
            // is rethrown.
            throw;
        }

        _logger.LogInformation(
            "[FinalizationJournal] Match {MatchGuid} -> Recording ({TempPath}, owner process {Pid})",
            matchGuid, recording.TempPath, recording.OwnerProcessId);
        return true;
    }

    /// <summary>
    /// Returns only rows still in Recording, ordered oldest CreatedAtUtc first.
    /// </summary>
    public async Task<IReadOnlyList<FinalizationJournalRow>> ListRecordingAsync(CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var entities = await db.MatchFinalizations.AsNoTracking()
            .Where(f => f.Status == "Recording")
            .OrderBy(f => f.CreatedAtUtc)
            .ToListAsync(ct);
        return entities.Select(ToRow).ToList();
    }

    /// <summary>
    /// Returns the raw RecordingJson of every row that has one, whatever its status; the inserts in
    /// OpenRunningAsync, AdoptOrphanAsync and MarkAbortedAsync do not set this field.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListRecordingJsonAsync(CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        return await db.MatchFinalizations.AsNoTracking()
            .Where(f => f.RecordingJson != null)
            .Select(f => f.RecordingJson!)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Checks in a fresh context, because the caller's context still tracks the entity whose insert
    /// was rejected.
    /// </summary>
    private async Task<bool> RowExistsAsync(Guid matchGuid, CancellationToken ct)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        return await db.MatchFinalizations.AnyAsync(f => f.MatchGuid == matchGuid, ct);
    }

    /// <summary>
    /// Marks the match Running at the start of each finalization attempt; it inserts the row when
    /// none exists, and otherwise updates it whatever its current status, overwriting ContextJson
    /// with this attempt's context.
    /// </summary>
    public async Task<FinalizationJournalRow> OpenRunningAsync(
        FinalizationContext context,
        CancellationToken ct = default)
    {
        var matchGuid = context.MatchId.Value;
        // Serialization happens before any context is opened, so a serialization error throws
        // without touching the database.
        var contextJson = JsonSerializer.Serialize(context, ContextJsonOptions);
        var now = _clock.UtcNow.UtcDateTime;

        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var entity = await db.MatchFinalizations.FirstOrDefaultAsync(f => f.MatchGuid == matchGuid, ct);

        if (entity is null)
        {
            entity = new LocalMatchFinalization
            {
                MatchGuid = matchGuid,
                SessionGuid = context.SessionId.Value,
                RecordingGuid = context.RecordingId.Value,
                Status = "Running",
                AttemptCount = 1,
                ContextJson = contextJson,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
            };
            db.MatchFinalizations.Add(entity);
        }
        else
        {
            entity.Status = "Running";
            // Example: a Failed row after attempt 1 becomes Running with AttemptCount 2, and a
            // Recording row with count 0 becomes 1, the same value the insert branch uses.
            entity.AttemptCount += 1;
            entity.ContextJson = contextJson;
            entity.UpdatedAtUtc = now;
        }

        await db.SaveChangesAsync(ct);

        _logger.LogDebug(
            "[FinalizationJournal] Match {MatchGuid} -> Running (attempt {AttemptCount})",
            matchGuid, entity.AttemptCount);
        // The mapping runs after the save, so the returned row carries the stored values,
        // including the incremented count.
        return ToRow(entity);
    }

    /// <summary>
    /// Registers a video file that has no journal row as a Pending row tagged OrphanAdopted; if the
    /// match already has a row, the call does nothing.
    /// </summary>
    public async Task AdoptOrphanAsync(
        Guid matchGuid,
        Guid sessionGuid,
        Guid recordingGuid,
        string videoPath,
        CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        if (await db.MatchFinalizations.AnyAsync(f => f.MatchGuid == matchGuid, ct))
        {
            _logger.LogDebug(
                "[FinalizationJournal] Orphan adoption skipped, row already exists for {MatchGuid}",
                matchGuid);
            return;
        }

        var now = _clock.UtcNow.UtcDateTime;
        db.MatchFinalizations.Add(new LocalMatchFinalization
        {
            MatchGuid = matchGuid,
            SessionGuid = sessionGuid,
            RecordingGuid = recordingGuid,
            Status = "Pending",
            FailureCode = FinalizationFailureCode.OrphanAdopted.ToString(),
            AttemptCount = 0,
            VideoPath = videoPath,
            // A file without a row has no finalization context.
            ContextJson = null,
            CreatedAtUtc = now,
            UpdatedAtUtc = now,
        });

        await db.SaveChangesAsync(ct);

        _logger.LogInformation(
            "[FinalizationJournal] Adopted orphan file as match {MatchGuid}: {VideoPath}",
            matchGuid, videoPath);
    }

    /// <summary>
    /// Records the video path without changing status; when the row is missing it only logs a
    /// warning.
    /// </summary>
    public async Task CheckpointVideoPathAsync(Guid matchGuid, string videoPath, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var entity = await LoadForUpdateAsync(db, matchGuid, nameof(CheckpointVideoPathAsync), ct);
        if (entity is null) return;

        entity.VideoPath = videoPath;
        entity.UpdatedAtUtc = _clock.UtcNow.UtcDateTime;
        await db.SaveChangesAsync(ct);
    }

    public async Task MarkCompletedAsync(Guid matchGuid, CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var entity = await LoadForUpdateAsync(db, matchGuid, nameof(MarkCompletedAsync), ct);
        if (entity is null) return;

        // Clears both failure fields, so a row that failed on an earlier attempt shows no leftover
        // failure once completed.
        entity.Status = "Completed";
        entity.FailureCode = null;
        entity.FailureDetail = null;
        entity.UpdatedAtUtc = _clock.UtcNow.UtcDateTime;
        await db.SaveChangesAsync(ct);

        _logger.LogInformation("[FinalizationJournal] Match {MatchGuid} -> Completed", matchGuid);
    }

    /// <summary>
    /// Differs from MarkTerminalAsync only in the status string it writes; the code is stored as
    /// its enum name, which ToRow parses back.
    /// </summary>
    public async Task MarkFailedAsync(
        Guid matchGuid,
        FinalizationFailureCode code,
        string detail,
        CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var entity = await LoadForUpdateAsync(db, matchGuid, nameof(MarkFailedAsync), ct);
        if (entity is null) return;

        entity.Status = "Failed";
        entity.FailureCode = code.ToString();
        entity.FailureDetail = detail;
        entity.UpdatedAtUtc = _clock.UtcNow.UtcDateTime;
        await db.SaveChangesAsync(ct);

        _logger.LogWarning(
            "[FinalizationJournal] Match {MatchGuid} -> Failed ({Code}): {Detail}",
            matchGuid, code, detail);
    }

    /// <summary>
    /// Same update as MarkFailedAsync but writes TerminalFailed; nothing in this class stops
    /// OpenRunningAsync from reopening the row later.
    /// </summary>
    public async Task MarkTerminalAsync(
        Guid matchGuid,
        FinalizationFailureCode code,
        string detail,
        CancellationToken ct = default)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var entity = await LoadForUpdateAsync(db, matchGuid, nameof(MarkTerminalAsync), ct);
        if (entity is null) return;

        entity.Status = "TerminalFailed";
        entity.FailureCode = code.ToString();
        entity.FailureDetail = detail;
        entity.UpdatedAtUtc = _clock.UtcNow.UtcDateTime;
        await db.SaveChangesAsync(ct);

        _logger.LogWarning(
            "[FinalizationJournal] Match {MatchGuid} -> TerminalFailed ({Code}): {Detail}",
            matchGuid, code, detail);
    }

    /// <summary>
    /// Unlike the other mark methods, this one upserts: a missing row is inserted with AttemptCount
    /// 0 and then receives the Aborted fields below.
    /// </summary>
    public async Task MarkAbortedAsync(
        Guid matchGuid,
        Guid sessionGuid,
        Guid recordingGuid,
        string? discardedPath,
        string detail,
        CancellationToken ct = default)
    {
        // The time is read once, so CreatedAtUtc and UpdatedAtUtc are equal on a row inserted
        // here.
        var now = _clock.UtcNow.UtcDateTime;
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        var entity = await db.MatchFinalizations.FirstOrDefaultAsync(f => f.MatchGuid == matchGuid, ct);

        if (entity is null)
        {
            entity = new LocalMatchFinalization
            {
                MatchGuid = matchGuid,
                SessionGuid = sessionGuid,
                RecordingGuid = recordingGuid,
                AttemptCount = 0,
                CreatedAtUtc = now,
            };
            db.MatchFinalizations.Add(entity);
        }

        entity.Status = "Aborted";
        // The failure code is cleared while the detail carries the abort reason.
        entity.FailureCode = null;
        entity.FailureDetail = detail;
        // A null discardedPath keeps the path already stored on the row; a row just inserted here
        // then has no path set.
        entity.VideoPath = discardedPath ?? entity.VideoPath;
        entity.UpdatedAtUtc = now;

        await db.SaveChangesAsync(ct);
        _logger.LogInformation(
            "[FinalizationJournal] Match {MatchGuid} -> Aborted (recording discarded: {Path})",
            matchGuid, discardedPath ?? "unknown path");
    }

    /// <summary>
    /// Runs after a finalization attempt and moves a row to Failed with code Unexpected only if it
    /// is still Running; any other status, or a missing row, is left alone, and no exception
    /// escapes.
    /// </summary>
    public async Task ForceFailIfStillRunningAsync(Guid matchGuid, CancellationToken ct = default)
    {
        try
        {
            // The caller's token may already be cancelled - this backstop runs without it.
            await using var db = await _dbContextFactory.CreateDbContextAsync(CancellationToken.None);
            var entity = await LoadForUpdateAsync(
                db, matchGuid, nameof(ForceFailIfStillRunningAsync), CancellationToken.None);
            if (entity is null || entity.Status != "Running") return;

            entity.Status = "Failed";
            entity.FailureCode = FinalizationFailureCode.Unexpected.ToString();
            // An existing detail is kept, and the generic backstop text is written only when the
            // field is empty.
            entity.FailureDetail ??= "Runner backstop: row left Running after FinalizeAsync returned/threw.";
            entity.UpdatedAtUtc = _clock.UtcNow.UtcDateTime;
            await db.SaveChangesAsync(CancellationToken.None);

            _logger.LogError(
                "[FinalizationJournal] Backstop fired for match {MatchGuid}: row was still Running, forced to Failed(Unexpected)",
                matchGuid);
        }
        catch (Exception ex)
        {
            // A cleanup failure must not surface as the caller's result.
            _logger.LogError(ex,
                "[FinalizationJournal] Backstop itself failed for match {MatchGuid} - this is the worst case (row may remain Running)",
                matchGuid);
        }
    }

    /// <summary>Loads a row for an update operation; warns and returns null if the row does not
    /// exist (a no-op update must never create a row).</summary>
    private async Task<LocalMatchFinalization?> LoadForUpdateAsync(
        LocalDbContext db, Guid matchGuid, string operationName, CancellationToken ct)
    {
        // The query tracks the entity, so the caller's edits are saved by SaveChangesAsync on the
        // same context.
        var entity = await db.MatchFinalizations.FirstOrDefaultAsync(f => f.MatchGuid == matchGuid, ct);
        if (entity is null)
        {
            _logger.LogWarning(
                "[FinalizationJournal] {Operation} called with no row for {MatchGuid}",
                operationName, matchGuid);
        }
        return entity;
    }

    /// <summary>
    /// Maps an entity to the read model; FailureCode holds the enum name written by ToString, and
    /// Enum.Parse turns it back, throwing if the text names no member.
    /// </summary>
    private static FinalizationJournalRow ToRow(LocalMatchFinalization entity) => new(
        entity.MatchGuid,
        entity.SessionGuid,
        entity.RecordingGuid,
        entity.Status,
        entity.FailureCode is null
            ? null
            : Enum.Parse<FinalizationFailureCode>(entity.FailureCode),
        entity.FailureDetail,
        entity.AttemptCount,
        entity.VideoPath,
        entity.ContextJson,
        entity.CreatedAtUtc,
        entity.UpdatedAtUtc,
        entity.RecordingJson,
        entity.OwnerLocalUserId);
}
