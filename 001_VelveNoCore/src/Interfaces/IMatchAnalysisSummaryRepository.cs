/*
 * Reads a match's analysis summary by match id and upserts a summary.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IMatchAnalysisSummaryRepository : IRepository<MatchAnalysisSummary>
{
    Task<MatchAnalysisSummary?> GetByMatchIdAsync(int matchId);
    Task UpsertAsync(MatchAnalysisSummary summary);
}
