/*
 * Reads a corpus-import identity from a claims principal. A principal counts only when its
 * token_use claim equals corpus_import under ordinal, case-sensitive comparison. Only then are the
 * match and token ids parsed from their own claims. A null principal, a missing claim or a value
 * that is not a Guid all give false or null.
 */
using System.Security.Claims;

namespace VelveNo.Core.Features.Corpus;

public static class CorpusImportClaims {
    public const string TokenUseClaim = "token_use";
    public const string TokenUse = "corpus_import";
    public const string MatchClaim = "corpus_match";
    public const string TokenIdClaim = "corpus_token";

    public static bool IsCorpusImport(ClaimsPrincipal? principal) =>
        string.Equals(principal?.FindFirst(TokenUseClaim)?.Value, TokenUse,
            StringComparison.Ordinal);

    public static Guid? MatchOf(ClaimsPrincipal? principal) =>
        IsCorpusImport(principal)
        && Guid.TryParse(principal!.FindFirst(MatchClaim)?.Value, out var matchId)
            ? matchId : null;

    public static Guid? TokenIdOf(ClaimsPrincipal? principal) =>
        IsCorpusImport(principal)
        && Guid.TryParse(principal!.FindFirst(TokenIdClaim)?.Value, out var tokenId)
            ? tokenId : null;
}
