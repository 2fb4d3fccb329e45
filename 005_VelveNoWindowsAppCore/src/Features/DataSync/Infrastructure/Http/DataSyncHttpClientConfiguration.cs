using Microsoft.Extensions.Http.Resilience;
using Microsoft.Extensions.Options;
using Polly;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Http;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Http;

public static class DataSyncHttpClientConfiguration
{
    /// <summary>
    /// The typed API clients of data sync (matches and uploads, quotas, rank observations) on
    /// <see cref="DataSyncOptions.ApiBaseAddress"/>, each request carrying the signed-in session's
    /// bearer token, with retries and a per-attempt timeout that a request may raise through
    /// <see cref="LongRunningRequest.AttemptTimeoutKey"/>. configureHttpClient, when given, runs last.
    /// </summary>
    public static IServiceCollection AddDataSyncHttpClients(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<IServiceProvider, HttpClient>? configureHttpClient)
    {
        services.AddHttpClient<IMatchApiClient, MatchApiClient>((sp, c) => Configure(sp, c, configureHttpClient))
            .AddHttpMessageHandler<BearerTokenHandler>()
            .AddStandardResilienceHandler(ConfigureResilience);
        services.AddHttpClient<IQuotaApiClient, QuotaApiClient>((sp, c) => Configure(sp, c, configureHttpClient))
            .AddHttpMessageHandler<BearerTokenHandler>()
            .AddStandardResilienceHandler(ConfigureResilience);
        services.AddHttpClient<IRankApiClient, RankApiClient>((sp, c) => Configure(sp, c, configureHttpClient))
            .AddHttpMessageHandler<BearerTokenHandler>()
            .AddStandardResilienceHandler(ConfigureResilience);
        return services;
    }

    private static void Configure(IServiceProvider sp, HttpClient client, Action<IServiceProvider, HttpClient>? configureHttpClient)
    {
        var baseAddress = sp.GetRequiredService<IOptions<DataSyncOptions>>().Value.ApiBaseAddress;
        // Relative paths ("api/matches/...") resolve under the base only when it ends with '/'.
        client.BaseAddress = new Uri(baseAddress.EndsWith('/') ? baseAddress : baseAddress + "/");
        // The resilience pipeline's timeouts decide; this one only has to stay above them.
        client.Timeout = Timeout.InfiniteTimeSpan;
        configureHttpClient?.Invoke(sp, client);
    }

    private static void ConfigureResilience(HttpStandardResilienceOptions options)
    {
        options.AttemptTimeout.Timeout = LongRunningRequest.DefaultAttemptTimeout;
        options.AttemptTimeout.TimeoutGenerator = args => ValueTask.FromResult(AttemptTimeoutOf(args.Context));
        // Room for four attempts at the longest attempt timeout, and the waits between them.
        options.TotalRequestTimeout.Timeout = LongRunningRequest.MaxAttemptTimeout * 4 + TimeSpan.FromMinutes(1);
        options.CircuitBreaker.SamplingDuration = LongRunningRequest.MaxAttemptTimeout * 2;
    }

    private static TimeSpan AttemptTimeoutOf(ResilienceContext context)
    {
        var request = context.GetRequestMessage();
        return request is not null && request.Options.TryGetValue(LongRunningRequest.AttemptTimeoutKey, out var timeout)
            ? timeout
            : LongRunningRequest.DefaultAttemptTimeout;
    }
}
