/*
 * Registers the match-share service as a typed HttpClient whose requests pass through the shared
 * bearer-token handler and then the standard resilience pipeline.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VelveNo.WindowsApp.Core.Shared.Application.Http;

namespace VelveNo.WindowsApp.Core.Features.MatchShare.Application;

public static class MatchShareServiceConfiguration
{
    public static IServiceCollection AddMatchShareFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var resilience = services.AddHttpClient<IMatchShareApplicationService, MatchShareApplicationService>(
                (sp, client) =>
                {
                    // A missing key falls back to the built-in address; a value that is not an
                    // absolute URI makes the Uri constructor throw when the client is created.
                    var baseAddress = configuration.GetValue<string>("DataSync:ApiBaseAddress")
                        ?? "https://api.velveno.example";
                    client.BaseAddress = new Uri(baseAddress);
                    // Left infinite, so the resilience timeouts below decide when a call gives up.
                    client.Timeout = Timeout.InfiniteTimeSpan;
                });

        // Reuse the shared auth-header handler.
        resilience.AddHttpMessageHandler<BearerTokenHandler>();

        // With a 1s base and exponential backoff, retries wait about 1s, 2s, then 4s before
        // jitter, allowing up to four attempts of at most 30s each. The two-minute total cap can
        // end a call before all retries run.
        resilience.AddStandardResilienceHandler(options =>
        {
            options.Retry.MaxRetryAttempts = 3;
            options.Retry.BackoffType = Polly.DelayBackoffType.Exponential;
            options.Retry.UseJitter = true;
            options.Retry.Delay = TimeSpan.FromSeconds(1);

            // The breaker opens once at least 10 calls in a 60s window include half or more
            // failures, then rejects calls for 30s.
            options.CircuitBreaker.FailureRatio = 0.5;
            options.CircuitBreaker.MinimumThroughput = 10;
            options.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(60);
            options.CircuitBreaker.BreakDuration = TimeSpan.FromSeconds(30);

            options.AttemptTimeout.Timeout = TimeSpan.FromSeconds(30);
            options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(2);
        });

        // Returning the collection lets registrations be chained.
        return services;
    }
}
