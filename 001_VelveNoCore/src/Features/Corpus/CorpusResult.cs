/*
 * Wraps a corpus operation's outcome: Success pairs Ok with a value, and Fail pairs the given
 * outcome with a detail and a default value. CorpusMatchOwner links a match to its owning user.
 */
using System.Text.Json.Serialization;

namespace VelveNo.Core.Features.Corpus;

public sealed record CorpusResult<T>(CorpusOutcome Outcome, T? Value, string? Detail)
{
    public static CorpusResult<T> Success(T value)
    {
        return new CorpusResult<T>(CorpusOutcome.Ok, value, null);
    }

    public static CorpusResult<T> Fail(CorpusOutcome outcome, string detail)
    {
        return new CorpusResult<T>(outcome, default, detail);
    }
}

public sealed record CorpusMatchOwner(int UserId, Guid UserGuid, string? FirebaseUid, string? Email, int MatchId, Guid MatchGuid);
