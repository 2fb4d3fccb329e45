/*
 * Records one corpus audit entry asynchronously, with a cancellation token.
 */
namespace VelveNo.Core.Features.Corpus;

public interface ICorpusAuditLog
{
    Task RecordAsync(CorpusAuditEntry entry, CancellationToken ct);
}
