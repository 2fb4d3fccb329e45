using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Extensions;

public static class PolicyEvaluationServiceCollectionExtensions
{
    /// <summary>
    /// Registers the shared trigger cooldown tracker and event TTL cache that the policy
    /// strategies and evaluators read.
    /// </summary>
    public static IServiceCollection AddPolicyEvaluation(this IServiceCollection services)
    {
        services.TryAddSingleton<ITriggerCooldownTracker, TriggerCooldownTracker>();
        services.TryAddSingleton<IEventTtlCache, EventTtlCache>();
        return services;
    }
}
