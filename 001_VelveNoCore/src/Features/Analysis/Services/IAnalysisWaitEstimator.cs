/*
 * Declares one asynchronous read of an analysis queue snapshot; callers may omit the cancellation
 * token.
 */
using System.Text.Json;
using VelveNo.Core.Domain.Constants;
using VelveNo.Core.Interfaces;
using VelveNo.Models.Generated;
using VelveNo.Policies;

namespace VelveNo.Core.Features.Analysis.Services;

public interface IAnalysisWaitEstimator
{
    Task<AnalysisQueueSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}
