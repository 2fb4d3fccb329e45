/*
 * Issues upload tokens for a match with a lifetime and the issuing IP. Consuming a token checks
 * the match, action and using IP, and reports a CorpusTokenUse.
 */
namespace VelveNo.Core.Features.Corpus;

public interface ICorpusUploadTokenStore
{
    Task<CorpusUploadTokenGrant> IssueAsync(
        int matchId,
        TimeSpan lifetime,
        string issuedToIp,
        CancellationToken ct);

    Task<CorpusTokenUse> TryConsumeAsync(
        Guid tokenId,
        Guid matchGuid,
        string action,
        string usedFromIp,
        CancellationToken ct);
}
