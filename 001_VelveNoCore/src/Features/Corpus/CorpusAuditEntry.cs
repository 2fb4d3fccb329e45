/*
 * Immutable record of one audited corpus request: call, status, outcome, match, token, caller
 * address, duration and time.
 */
using System.Text.Json.Serialization;

namespace VelveNo.Core.Features.Corpus;

public sealed record CorpusAuditEntry(string Kind, string Method, string Path, int StatusCode, string Outcome,
    Guid? MatchGuid, Guid? TokenId, string? RemoteIp, long ElapsedMs, DateTime CreatedAtUtc);
