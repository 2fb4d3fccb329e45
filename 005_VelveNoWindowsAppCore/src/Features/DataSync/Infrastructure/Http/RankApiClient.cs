/*
 * Sends one rank observation (game and SR value) to the server as camel-case JSON and returns true
 * on success. Every failure surfaces as an exception instead. A non-success status becomes an
 * HttpRequestException that carries the status code. Each exception is logged and then rethrown.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using VelveNo.Models.DTO;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Http;

/// <summary>
/// HTTP client for the server's rank-observation endpoint.
/// Posts self-attested rank SR values to the server.
/// </summary>
public sealed class RankApiClient : IRankApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<RankApiClient> _logger;
    private readonly JsonSerializerOptions _jsonOptions;

    public RankApiClient(
        HttpClient httpClient,
        ILogger<RankApiClient> logger)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(logger);

        _httpClient = httpClient;
        _logger = logger;

        // The camel-case policy shapes the JSON body written by PostAsJsonAsync; the options are
        // built once and reused for every post.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    /// <summary>
    /// Never returns false: the only return is true after a success status, and every other path
    /// throws.
    /// </summary>
    public async Task<bool> PostRankObservationAsync(
        RankObservationDto observation,
        CancellationToken ct = default)
    {
        try
        {
            _logger.LogDebug(
                "Posting rank observation for game {Game}: SR={Sr}",
                observation.Game, observation.Sr);

            var response = await _httpClient.PostAsJsonAsync(
                "api/users/me/rank-observations",
                observation,
                _jsonOptions,
                ct);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Rank observation post for game {Game} failed with status {StatusCode}",
                    observation.Game, response.StatusCode);
                // The status is passed into the exception so the catch below can log it; this
                // throw is caught there too, so one failed post logs both a warning and an error.
                throw new HttpRequestException(
                    $"Rank observation post failed: {(int)response.StatusCode} ({response.StatusCode})",
                    null,
                    response.StatusCode);
            }

            _logger.LogInformation(
                "Posted rank observation for game {Game}: SR={Sr}",
                observation.Game, observation.Sr);
            return true;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error posting rank observation for game {Game}: {StatusCode}",
                observation.Game, ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            // Reached by anything else, such as cancellation or a JSON serialization error, which
            // is logged without a status code and rethrown unchanged.
            _logger.LogError(ex, "Failed to post rank observation for game {Game}", observation.Game);
            throw;
        }
    }
}
