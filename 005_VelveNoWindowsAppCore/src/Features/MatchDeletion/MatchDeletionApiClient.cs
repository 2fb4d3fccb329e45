/*
 * Sends one match delete request per call and reduces the response to a ServerMatchDeleteOutcome,
 * logging failures and unreachable servers as warnings.
 */
using System.Net;

namespace VelveNo.WindowsApp.Core.Features.MatchDeletion;

/// <summary>
/// <c>DELETE api/matches/{matchGuid}</c> on the cloud API. 2xx: deleted (202: the match is gone and
/// its share links are still being taken down); 404: the server has no such match; 410: it was
/// deleted before; no answer: unreachable; anything else: failed.
/// </summary>
public sealed class MatchDeletionApiClient : IMatchDeletionApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<MatchDeletionApiClient> _logger;

    public MatchDeletionApiClient(HttpClient httpClient, ILogger<MatchDeletionApiClient> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ServerMatchDeleteOutcome> DeleteAsync(Guid matchGuid, CancellationToken cancellationToken)
    {
        try
        {
            // The relative path is resolved against the client's BaseAddress.
            using var response = await _httpClient.DeleteAsync($"api/matches/{matchGuid}", cancellationToken);
            // 202 must be matched before the success fallback because it is itself a success code;
            // 404 and 410 are not, so they need their own arms.
            var outcome = response.StatusCode switch
            {
                HttpStatusCode.Accepted => ServerMatchDeleteOutcome.ShareCleanupPending,
                HttpStatusCode.NotFound => ServerMatchDeleteOutcome.NotFound,
                HttpStatusCode.Gone => ServerMatchDeleteOutcome.AlreadyDeleted,
                _ when response.IsSuccessStatusCode => ServerMatchDeleteOutcome.Deleted,
                _ => ServerMatchDeleteOutcome.Failed,
            };
            if (outcome == ServerMatchDeleteOutcome.Failed)
            {
                // Logs the numeric status, for example 500, for any outcome that is neither a 2xx
                // nor 404 or 410.
                _logger.LogWarning("Deleting match {MatchGuid} on the server failed with {Status}", matchGuid, (int)response.StatusCode);
            }
            return outcome;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("Deleting match {MatchGuid}: the server is unreachable ({Reason})", matchGuid, ex.Message);
            return ServerMatchDeleteOutcome.Unreachable;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return ServerMatchDeleteOutcome.Unreachable;
        }
    }
}
