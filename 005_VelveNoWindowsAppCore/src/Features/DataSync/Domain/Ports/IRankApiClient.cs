using System.Threading;
using System.Threading.Tasks;
using VelveNo.Models.DTO;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Returns a bool instead of throwing so the inbox handler can retry without user-facing errors.
/// </summary>
public interface IRankApiClient
{
    /// <summary>
    /// True when the server durably accepted (finalized) the learned observation.
    /// False for a transient/unparseable outcome — the durable inbox handler turns that
    /// into a retryable result and never surfaces it to the user.
    /// </summary>
    Task<bool> PostRankObservationAsync(RankObservationDto observation, CancellationToken ct = default);
}
