/*
 * Creates, reads and revokes a share of a match by calling the API through the injected
 * HttpClient, using POST, GET and DELETE on the same api/matches/{guid}/share route. Each method
 * first parses the incoming match_guid string, so a malformed value fails as a gRPC
 * InvalidArgument before any request is sent. Responses are mapped by status: 404 becomes null for
 * share and get but success for unshare, and a 409 on share becomes one of two typed exceptions
 * chosen from the problem body. Any other failure status surfaces as HttpRequestException after
 * logging, and successful bodies are read as ShareMatchResponse with camelCase JSON options.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchShare.Application;

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using VelveNo.Models.DTO.GameStats;

/// <summary>
/// Application service for sharing matches through the API.
/// </summary>
public sealed class MatchShareApplicationService : IMatchShareApplicationService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<MatchShareApplicationService> _logger;
    /// <summary>
    /// Built once per instance and used only to read response bodies, so camelCase JSON property
    /// names bind to the response type.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions;

    public MatchShareApplicationService(
        HttpClient httpClient,
        ILogger<MatchShareApplicationService> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    /// <summary>
    /// match_guid travels through gRPC as a string; it is parsed before being used
    /// in the route so a malformed value is rejected as an invalid argument.
    /// </summary>
    private static Guid RequireMatchGuid(string matchGuid)
    {
        if (!Guid.TryParse(matchGuid, out var parsed))
        {
            // Callers invoke this before entering their try blocks, so this exception reaches them
            // without passing through their error logging.
            throw new RpcException(new Status(StatusCode.InvalidArgument, "match_guid is not a GUID"));
        }

        return parsed;
    }

    public async Task<ShareMatchResponse?> ShareMatchAsync(
        string matchGuid,
        CancellationToken cancellationToken = default)
    {
        var guid = RequireMatchGuid(matchGuid);

        try
        {
            _logger.LogInformation("Sharing match {MatchGuid} via API", matchGuid);

            // The D format always sends the hyphenated form regardless of how the input was
            // written, so an input wrapped in braces still produces a plain route segment.
            var response = await _httpClient.PostAsync($"api/matches/{guid:D}/share", null, cancellationToken);
            // The API gives the same 404 for a missing match and a denied one, so the caller
            // cannot tell these cases apart from the null result.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("Match {MatchGuid} not found or user does not have permission to share it", matchGuid);
                return null;
            }

            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                // A recognized moderation code in the body takes priority; only a 409 without one
                // falls through to the analysis case below.
                var code = ModerationRefusalCode(await response.Content.ReadAsStringAsync(cancellationToken));
                if (code is not null)
                {
                    _logger.LogWarning("API refused to share match {MatchGuid}: {Code}", matchGuid, code);
                    throw new ShareRefusedByApiException(code);
                }

                // Share rejected because the match has no finished analysis yet.
                _logger.LogWarning("API refused to share match {MatchGuid}: analysis has not finished", matchGuid);
                // Any other 409, including one with an empty body, is reported as a missing
                // finished analysis.
                throw new ShareAnalysisRequiredException(matchGuid);
            }

            // Failure statuses other than 404 and 409 throw HttpRequestException here, which the
            // handler below logs and rethrows.
            response.EnsureSuccessStatusCode();

            // A JSON null body yields null, so a successful call can still return null and the log
            // line uses a null-conditional access.
            var shareResponse = await response.Content.ReadFromJsonAsync<ShareMatchResponse>(_jsonOptions, cancellationToken);
            
            _logger.LogInformation("Successfully shared match {MatchGuid}. Share URL: {ShareUrl}",
                matchGuid, shareResponse?.ShareUrl);
            
            return shareResponse;
        }
        catch (Exception exception) when (exception is ShareAnalysisRequiredException or ShareRefusedByApiException)
        {
            // This filter must stay ahead of the general Exception handler; these exceptions were
            // already logged as warnings and pass through without an error log.
            throw;
        }
        catch (HttpRequestException exception)
        {
            _logger.LogError(exception, "HTTP error while sharing match {MatchGuid}", matchGuid);
            throw;
        }
        catch (Exception exception)
        {
            // Also catches cancellation and deserialization failures from a malformed body,
            // logging them as errors before rethrowing.
            _logger.LogError(exception, "Failed to share match {MatchGuid}", matchGuid);
            throw;
        }
    }

    public async Task<ShareMatchResponse?> GetShareInfoAsync(
        string matchGuid,
        CancellationToken cancellationToken = default)
    {
        var guid = RequireMatchGuid(matchGuid);

        try
        {
            _logger.LogInformation("Getting share info for match {MatchGuid} via API", matchGuid);

            var response = await _httpClient.GetAsync($"api/matches/{guid:D}/share", cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 here means no share exists, which is an expected state, so it is logged at
                // debug level and returned as null.
                _logger.LogDebug("Match {MatchGuid} is not currently shared", matchGuid);
                return null;
            }

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<ShareMatchResponse>(_jsonOptions, cancellationToken);
        }
        catch (HttpRequestException exception)
        {
            _logger.LogError(exception, "HTTP error while getting share info for match {MatchGuid}", matchGuid);
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to get share info for match {MatchGuid}", matchGuid);
            throw;
        }
    }

    public async Task<bool> UnshareMatchAsync(
        string matchGuid,
        CancellationToken cancellationToken = default)
    {
        var guid = RequireMatchGuid(matchGuid);

        try
        {
            _logger.LogInformation("Unsharing match {MatchGuid} via API", matchGuid);

            // Revocation is idempotent: a 404 counts as success because the share is already gone.
            var response = await _httpClient.DeleteAsync($"api/matches/{guid:D}/share", cancellationToken);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogInformation("No active share for {MatchGuid} - already revoked", matchGuid);
                return true; // Consider this a success since the desired state is achieved
            }

            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                _logger.LogInformation("Successfully unshared match {MatchGuid}", matchGuid);
                return true;
            }

            // Any other 2xx also returns true and failure statuses throw, so this method never
            // returns false.
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (HttpRequestException exception)
        {
            _logger.LogError(exception, "HTTP error while unsharing match {MatchGuid}", matchGuid);
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to unshare match {MatchGuid}", matchGuid);
            throw;
        }
    }
    /// <summary>
    /// Moderation refusals the desktop should keep rather than retry: a sharing
    /// suspension, an open moderation case, or rate limiting. Identified by the
    /// problem type in the response body.
    /// </summary>
    private static readonly string[] ModerationRefusals =
        ["sharing_suspended", "share_under_review", "share_rate_limited"];

    /// <summary>
    /// Matches by ordinal substring, not JSON parsing: a body containing "share-sharing_suspended"
    /// anywhere returns "sharing_suspended". The first hit in array order wins, and an empty or
    /// null body returns null.
    /// </summary>
    internal static string? ModerationRefusalCode(string problemJson)
    {
        return string.IsNullOrEmpty(problemJson)
            ? null
            : ModerationRefusals.FirstOrDefault(code => problemJson.Contains("share-" + code, StringComparison.Ordinal));
    }
}

/// <summary>The API refused the linked desktop token to share (RFC 9457 problem code).</summary>
public sealed class ShareRefusedByApiException(string code) : Exception($"Sharing refused by API: {code}")
{
    /// <summary>
    /// Holds the bare code without the "share-" prefix that was matched in the body.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>The API rejected a share because the match has no finished analysis yet.</summary>
public sealed class ShareAnalysisRequiredException(string matchGuid)
    : Exception($"Match {matchGuid} needs a finished analysis before it can be shared");
