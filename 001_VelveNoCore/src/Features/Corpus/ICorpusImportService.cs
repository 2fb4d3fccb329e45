/*
 * Corpus import contract. It upserts players by string key and matches by GUID, reads a match's
 * owner and its status, and releases a match's media. The upserts and the media release return a
 * CorpusResult that wraps their response type.
 */
using VelveNo.Models.DTO.Admin;

namespace VelveNo.Core.Features.Corpus;

public interface ICorpusImportService
{
    Task<CorpusResult<CorpusPlayerResponse>> UpsertPlayerAsync(
        string playerKey,
        CorpusPlayerRequest request,
        CancellationToken ct);

    Task<CorpusResult<CorpusMatchResponse>> UpsertMatchAsync(
        Guid matchGuid,
        CorpusMatchRequest request,
        CancellationToken ct);

    Task<CorpusMatchOwner> FindCorpusMatchAsync(Guid matchGuid, CancellationToken ct);

    Task<CorpusMatchStatusResponse> GetMatchStatusAsync(Guid matchGuid, CancellationToken ct);

    Task<CorpusResult<CorpusMediaReleaseResponse>> ReleaseMediaAsync(Guid matchGuid, CancellationToken ct);
}
