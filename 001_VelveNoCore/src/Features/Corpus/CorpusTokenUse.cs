/*
 * Outcome of consuming a corpus upload token, as returned by TryConsumeAsync.
 */
namespace VelveNo.Core.Features.Corpus;

public enum CorpusTokenUse
{
    Consumed,
    Unknown,
    WrongMatch,
    AlreadyUsed,
    Revoked,
    Expired,
}
