using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Port for scheduling background match analysis after confirmed upload.
/// </summary>
public interface IAnalysisScheduler
{
    /// <summary>
    /// Called after upload is confirmed, so analysis never runs on a file the backend does not yet
    /// hold.
    /// </summary>
    Task ScheduleAsync(AnalysisRequest request, CancellationToken ct);
}
