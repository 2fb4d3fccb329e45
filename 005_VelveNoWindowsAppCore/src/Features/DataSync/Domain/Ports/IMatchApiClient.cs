using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.Models.DTO;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Port for communicating with the white-label backend and cloud storage.
/// </summary>
public interface IMatchApiClient
{
    /// <summary>
    /// Create and update both return an upsert result so callers handle either path the same way.
    /// </summary>
    Task<MatchUpsertResult> CreateMatchAsync(MatchDto match, CancellationToken ct = default);
    Task<MatchUpsertResult> UpdateMatchAsync(Guid matchGuid, MatchDto match, CancellationToken ct = default);
    Task<MatchDto> GetMatchAsync(Guid matchGuid, CancellationToken ct = default);
    Task<List<MatchDto>> GetMatchesAsync(DateTime updatedSince, CancellationToken ct = default);
    /// <summary>
    /// Gzip variant opens a session for compressed content; the size passed is the bytes to send.
    /// </summary>
    Task<UploadSessionResponse> CreateUploadSessionAsync(Guid matchGuid, string role, long fileSizeBytes, bool keepInLibrary, CancellationToken ct = default);
    Task<UploadSessionResponse> CreateGzipUploadSessionAsync(Guid matchGuid, string role, long fileSizeBytes, bool keepInLibrary, CancellationToken ct = default);
    /// <summary>
    /// Part URLs are requested in batches by number, so only missing parts need presigning on
    /// resume.
    /// </summary>
    Task<IReadOnlyList<PresignedPartUrl>> PresignUploadPartsAsync(Guid matchGuid, string uploadId, string role, IReadOnlyList<int> partNumbers, CancellationToken ct = default);
    /// <summary>
    /// Lists parts the storage already holds, which drives resume after a restart.
    /// </summary>
    Task<IReadOnlyList<UploadedPartInfo>> ListUploadedPartsAsync(Guid matchGuid, string uploadId, string role, CancellationToken ct = default);
    /// <summary>
    /// expectedSizeBytes and the part list let the server check the assembled blob before
    /// committing.
    /// </summary>
    Task<UploadCompleteResult> CompleteUploadAsync(Guid matchGuid, string uploadId, string role, long expectedSizeBytes, IReadOnlyList<UploadedPartInfo> parts, Guid? uploadSessionId, CancellationToken ct = default);
    /// <summary>
    /// Abort ends the multipart upload so orphaned parts are not kept.
    /// </summary>
    Task AbortUploadAsync(Guid matchGuid, string uploadId, string role, CancellationToken ct = default);
    Task<string> ConfirmFileUploadAsync(Guid matchGuid, MatchFileDto file, CancellationToken ct = default);
}

/// <summary>
/// Discriminates how a given upload session should be executed.
/// <see cref="Single"/> uses one presigned PUT over the whole blob.
/// <see cref="Multipart"/> uses presigned PUTs per part, listed via the API, then committed.
/// </summary>
public static class UploadSessionMode
{
    /// <summary>
    /// Session mode strings must match what the backend returns; changing them breaks mode
    /// selection.
    /// </summary>
    public const string Single = "single";
    public const string Multipart = "multipart";
}
