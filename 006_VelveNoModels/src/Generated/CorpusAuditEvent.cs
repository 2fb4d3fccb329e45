/*
 * Logs one request against the corpus: its method, path, status code, outcome text, optional match
 * and token ids, remote IP, elapsed milliseconds and creation time.
 */
using System;

namespace VelveNo.Models.Generated;

public class CorpusAuditEvent
{
    public long Id { get; set; }

    public string Kind { get; set; } = null!;

    public string Method { get; set; } = null!;

    public string Path { get; set; } = null!;

    public int StatusCode { get; set; }

    public string Outcome { get; set; } = null!;

    public Guid? MatchGuid { get; set; }

    public Guid? TokenId { get; set; }

    public string? RemoteIp { get; set; }

    public long ElapsedMs { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
