/*
 * Immutable record that pairs a granted corpus upload token id with its UTC expiry.
 */
namespace VelveNo.Core.Features.Corpus;

public sealed record CorpusUploadTokenGrant(Guid TokenId, DateTime ExpiresAtUtc);
