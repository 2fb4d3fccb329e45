/*
 * Application-service port that shares a match, reads its share info, or unshares it, each call
 * keyed by the match GUID passed as a string.
 */
using VelveNo.Models.DTO.GameStats;

namespace VelveNo.WindowsApp.Core.Features.MatchShare.Application;

public interface IMatchShareApplicationService
{
    Task<ShareMatchResponse> ShareMatchAsync(
        string matchGuid,
        CancellationToken cancellationToken = default);

    Task<ShareMatchResponse> GetShareInfoAsync(
        string matchGuid,
        CancellationToken cancellationToken = default);

    Task<bool> UnshareMatchAsync(
        string matchGuid,
        CancellationToken cancellationToken = default);
}
