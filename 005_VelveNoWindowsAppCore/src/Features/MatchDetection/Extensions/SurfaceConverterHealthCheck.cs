/*
 * Grades the surface converter's health from one metrics snapshot, and exposes conversion counts,
 * success rate and memory-pool hits and misses as data.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Extensions;

/// <summary>
/// Diagnostics health check for surface converter.
/// </summary>
internal sealed class SurfaceConverterHealthCheck : IHealthCheck
{
    private readonly ISurfaceConverter _converter;

    public SurfaceConverterHealthCheck(ISurfaceConverter converter)
    {
        _converter = converter;
    }

    public Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var metrics = _converter.GetMetrics();
            // success_rate is the share of conversions that did not fail. For example, 40 total
            // with 10 failed gives 30/40 = 0.75. With no conversions it reports 0 instead of
            // dividing by zero.
            var data = new Dictionary<string, object>
            {
                ["total_conversions"] = metrics.TotalConversions,
                ["failed_conversions"] = metrics.FailedConversions,
                ["success_rate"] = metrics.TotalConversions > 0
                    ? (double)(metrics.TotalConversions - metrics.FailedConversions) / metrics.TotalConversions
                    : 0,
                ["memory_pool_hits"] = metrics.MemoryPoolHits,
                ["memory_pool_misses"] = metrics.MemoryPoolMisses,
            };

            // The more-than-ten guard keeps a few early failures from flagging the converter: 3
            // failed out of 4 stays Healthy, while 6 out of 11 exceeds 5.5 and is Degraded.
            if (metrics.TotalConversions > 10 && metrics.FailedConversions > metrics.TotalConversions * 0.5)
            {
                return Task.FromResult(
                    HealthCheckResult.Degraded("Surface converter has high failure rate", data: data));
            }

            return Task.FromResult(HealthCheckResult.Healthy("Surface converter is operational", data));
        }
        catch (Exception ex)
        {
            // An exception from any step becomes an Unhealthy result carrying that exception,
            // instead of propagating to the caller.
            return Task.FromResult(HealthCheckResult.Unhealthy("Surface converter check failed", ex));
        }
    }
}
