/*
 * Fetches the signed-in user's storage and ML analysis quotas from the server's usage endpoints
 * and turns them into yes/no upload and analysis checks. Requests carry no user id; userGuid only
 * keys the storage cache and appears in logs. Storage quota is cached for the configured number of
 * minutes, while ML quota is fetched on every call. CanUploadAsync and CanAnalyzeAsync swallow
 * fetch failures but fall back in opposite directions: upload is allowed, analysis is refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.Models.DTO;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Http;

public sealed class QuotaApiClient : IQuotaApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<QuotaApiClient> _logger;
    private readonly IMemoryCache _cache;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly TimeSpan _cacheDuration;

    public QuotaApiClient(
        HttpClient httpClient,
        ILogger<QuotaApiClient> logger,
        IMemoryCache cache,
        IOptions<DataSyncOptions> options)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(cache);

        _httpClient = httpClient;
        _logger = logger;
        _cache = cache;

        // A null options object or a null Value throws here; the cache duration is read once and
        // stays fixed for this instance.
        var opts = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _cacheDuration = TimeSpan.FromMinutes(opts.QuotaCacheDurationMinutes);

        // The camel-case policy lets camel-case JSON names bind to the DTO properties when
        // responses are read.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    public async Task<StorageQuotaDto> GetStorageQuotaAsync(Guid userGuid, CancellationToken ct = default)
    {
        // Keyed per userGuid, so different users sharing one cache get separate entries.
        var cacheKey = $"storage_quota_{userGuid}";
        if (_cache.TryGetValue(cacheKey, out StorageQuotaDto? cached))
        {
            _logger.LogDebug("Returning cached storage quota for user {UserGuid}", userGuid);
            return cached!;
        }

        try
        {
            _logger.LogDebug("Fetching storage quota (user resolved from auth)");

            // The server resolves the authenticated user from the bearer token.
            var response = await _httpClient.GetAsync("api/usage/storage", ct);

            // A 404 means no subscription and becomes InvalidOperationException, which the general
            // catch below logs again and rethrows.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("No active subscription found for user (404 from storage quota endpoint)");
                throw new InvalidOperationException("No active subscription found");
            }

            // Other failure statuses throw HttpRequestException carrying the status code, which
            // the first catch logs.
            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<StorageQuotaDto>(_jsonOptions, ct)
                ?? throw new InvalidOperationException("Server returned null StorageQuotaDto");

            // Only successful, non-null results are cached, so after a failure the next call asks
            // the server again.
            _cache.Set(cacheKey, result, _cacheDuration);
            _logger.LogInformation(
                "Storage quota: {UsedBytes}/{QuotaBytes} ({UsedPercent}%), plan: {PlanId}",
                result.UsedBytes, result.QuotaBytes, result.UsedPercent, result.PlanId);

            return result;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching storage quota: {StatusCode}", ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch storage quota");
            throw;
        }
    }

    /// <summary>
    /// Same flow as the storage fetch but uncached; userGuid is unused here.
    /// </summary>
    public async Task<MLQuotaDto> GetMLQuotaAsync(Guid userGuid, CancellationToken ct = default)
    {
        try
        {
            // The server resolves the authenticated user from the bearer token.
            _logger.LogDebug("Fetching ML quota (user resolved from auth)");

            var response = await _httpClient.GetAsync("api/usage/analysis", ct);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogWarning("No active subscription found for user (404 from analysis quota endpoint)");
                throw new InvalidOperationException("No active subscription found");
            }

            response.EnsureSuccessStatusCode();

            var result = await response.Content.ReadFromJsonAsync<MLQuotaDto>(_jsonOptions, ct)
                ?? throw new InvalidOperationException("Server returned null MLQuotaDto");

            _logger.LogInformation(
                "ML quota: {Used}/{Limit} remaining: {Remaining}, plan: {PlanId}",
                result.UsedThisMonth, result.MonthlyLimit, result.Remaining, result.PlanId);

            return result;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "HTTP error fetching ML quota: {StatusCode}", ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch ML quota");
            throw;
        }
    }

    public async Task<bool> CanUploadAsync(Guid userGuid, long fileSizeBytes, CancellationToken ct = default)
    {
        try
        {
            var quota = await GetStorageQuotaAsync(userGuid, ct);

            // Checked first, so an over-quota account is refused even for a zero-byte file.
            if (quota.IsOverQuota)
            {
                _logger.LogWarning("User {UserGuid} is over storage quota", userGuid);
                return false;
            }

            // Equal totals pass: with 900 used of 1000, a 100-byte file gives 1000 and is allowed,
            // while a 150-byte file gives 1050 and is refused.
            if (quota.UsedBytes + fileSizeBytes > quota.QuotaBytes)
            {
                _logger.LogWarning(
                    "Upload of {FileSize} bytes would exceed quota for user {UserGuid}",
                    fileSizeBytes, userGuid);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Every failure, including the no-subscription 404, HTTP errors and cancellation,
            // yields true, so an unreadable quota never blocks an upload here.
            _logger.LogError(ex, "Error checking upload quota for user {UserGuid}", userGuid);
            return true;
        }
    }

    public async Task<bool> CanAnalyzeAsync(Guid userGuid, CancellationToken ct = default)
    {
        try
        {
            var quota = await GetMLQuotaAsync(userGuid, ct);

            // The server's CanAnalyze flag alone decides; the counts are only logged by the fetch.
            if (!quota.CanAnalyze)
            {
                _logger.LogWarning("User {UserGuid} has no ML analysis quota remaining", userGuid);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Here every failure, cancellation included, yields false, so analysis is refused
            // whenever the ML quota can't be read.
            _logger.LogError(ex, "Error checking ML quota for user {UserGuid}", userGuid);
            return false;
        }
    }
}
