/*
 * Declares asynchronous match persistence: reads by GUID, user GUID, update time or owner,
 * per-game counts, sync marking, cloud metadata merge, local file relinking, deletion and a
 * protection check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;
using VelveNo.Models.DTO;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Port for match data persistence.
/// Implemented in Infrastructure layer.
/// </summary>
public interface IMatchRepository
{
    /// <summary>
    /// The nullable result leaves room for no stored record under that GUID.
    /// </summary>
    Task<MatchRecord?> GetByGuidAsync(Guid matchGuid, CancellationToken ct = default);
    /// <summary>
    /// Filters by a user GUID, while the owner-scoped queries below take an int local user ID
    /// instead.
    /// </summary>
    Task<IReadOnlyList<MatchRecord>> GetByUserAsync(Guid userGuid, CancellationToken ct = default);
    Task<IReadOnlyList<MatchRecord>> GetUpdatedSinceAsync(DateTime sinceUtc, CancellationToken ct = default);
    Task<IReadOnlyList<MatchRecord>> GetMetadataUnsyncedAsync(int ownerLocalUserId, CancellationToken ct = default);
    /// <summary>
    /// Keyed by string, with one int count per key, for the given owner.
    /// </summary>
    Task<IReadOnlyDictionary<string, int>> CountByGameAsync(int ownerLocalUserId, CancellationToken ct = default);
    Task<IReadOnlyList<UnuploadedMatchFile>> GetUnuploadedFilesOfSyncedMatchesAsync(int ownerLocalUserId, CancellationToken ct = default);
    Task SaveAsync(MatchRecord record, CancellationToken ct = default);
    Task MarkMetadataSyncedAsync(Guid matchGuid, CancellationToken ct = default);
    /// <summary>
    /// Role and blob name identify the uploaded file; the flag tells whether it is a library copy.
    /// </summary>
    Task<bool> MarkFileUploadedAsync(Guid matchGuid, string role, string blobName, bool isLibraryCopy, CancellationToken ct = default);
    Task<bool> MarkFilesSyncedIfCompleteAsync(Guid matchGuid, CancellationToken ct = default);
    Task<bool> SetEndingSrIfNullAsync(Guid matchGuid, int endingSr, CancellationToken ct = default);
    Task ApplyCloudMetadataAsync(MatchDto cloudMatch, CancellationToken ct = default);
    Task<bool> RelinkLocalFileAsync(Guid matchGuid, string role, string localPath, long sizeBytes, CancellationToken ct = default);
    Task DeleteAsync(Guid matchGuid, CancellationToken ct = default);
    Task<bool> IsProtectedAsync(Guid matchGuid, CancellationToken ct = default);
}
