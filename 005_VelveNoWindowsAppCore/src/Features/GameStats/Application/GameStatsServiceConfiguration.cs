using System;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VelveNo.WindowsApp.Core.Shared.Application.Http;

namespace VelveNo.WindowsApp.Core.Features.GameStats.Application;

public static class GameStatsServiceConfiguration
{
    public static IServiceCollection AddGameStatsFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // BearerTokenHandler attaches the signed-in session's token to every request.
        var builder = services.AddHttpClient<IGameStatsApplicationService, GameStatsApplicationService>((sp, client) =>
        {
            // A missing setting falls back to the built-in host; a present but malformed value
            // makes the Uri constructor throw when the client is created.
            var apiBaseAddress = configuration.GetValue<string>("DataSync:ApiBaseAddress")
                ?? "https://api.matchstats.example";
            client.BaseAddress = new Uri(apiBaseAddress);
            // Kept above the two-minute total resilience timeout, so the policy timeouts decide
            // when a request gives up rather than this one.
            client.Timeout = Timeout.InfiniteTimeSpan;
        })
        .AddHttpMessageHandler<BearerTokenHandler>()
        .AddStandardResilienceHandler(options =>
        {
            // Business endpoints — 3 retries with exponential backoff and jitter.
            options.Retry.MaxRetryAttempts = 3;
            // With a one-second base, exponential backoff spaces retries at roughly 1, 2 and 4
            // seconds before jitter.
            options.Retry.BackoffType = Polly.DelayBackoffType.Exponential;
            options.Retry.UseJitter = true;
            options.Retry.Delay = TimeSpan.FromSeconds(1);

            // Circuit breaker — trips after 50% failure ratio when at least 10 requests
            // are sampled in a 60-second window, then holds open for 30 seconds.
            options.CircuitBreaker.FailureRatio = 0.5;
            // Below ten requests in the window the breaker never opens, whatever the failure
            // ratio.
            options.CircuitBreaker.MinimumThroughput = 10;
            options.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(60);
            options.CircuitBreaker.BreakDuration = TimeSpan.FromSeconds(30);

            // Attempt + total timeouts.
            options.AttemptTimeout.Timeout = TimeSpan.FromSeconds(30);
            // Covers all attempts and backoff delays together; four 30-second attempts alone could
            // exceed it.
            options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(2);
        });

        // Media restore service and its dedicated HttpClient. Long 2-hour timeout for large
        // downloads; no resilience handler.
        services.AddHttpClient("MatchMediaRestore", c =>
        {
            // Named client so restore downloads get their own timeout, separate from the stats
            // client and its retry and breaker policies.
            c.Timeout = TimeSpan.FromHours(2);
        });
        services.AddScoped<MatchMediaRestoreService>();

        return services;
    }
}
