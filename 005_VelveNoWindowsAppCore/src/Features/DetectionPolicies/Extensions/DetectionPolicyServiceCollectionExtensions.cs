using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Content.Extensions;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Extensions;

/// <summary>
/// Completes immediately on start and stop.
/// </summary>
internal sealed class NoOpHostedService : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Extension methods for registering detection policy services.
/// </summary>
public static class DetectionPolicyServiceCollectionExtensions
{
    /// <summary>
    /// Registers the detection policy feature services.
    /// </summary>
    public static IServiceCollection AddDetectionPolicyFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Register the content infrastructure first
        services.AddContentFeature(configuration);

        // Register configuration
        services.AddOptions<DetectionPolicyOptions>()
            .Bind(configuration.GetSection("DetectionPolicies"))
            .ValidateDataAnnotations()
            .Validate(options =>
            {
                // Validate strategy version range
                if (string.IsNullOrWhiteSpace(options.MinStrategyVersion)) return false;
                // ValidateOnStart makes these checks fail host startup instead of surfacing at
                // first options use.
                if (string.IsNullOrWhiteSpace(options.MaxStrategyVersion)) return false;
                
                // Validate compilation settings
                if (options.MaxCompiledCacheSize <= 0) return false;
                
                return true;
            }, "Invalid detection policy configuration")
            .ValidateOnStart();

        // Register infrastructure
        services.TryAddSingleton<PolicyCompiler>();
        // TryAdd leaves an earlier registration in place, so a host may substitute its own
        // compiler or validator before calling this.
        services.TryAddSingleton<PolicyValidator>();
        
        // Register validator as IContentValidator<DetectionPolicyJson> so content factory can validate
        services.TryAddSingleton<IContentValidator<Domain.Models.DetectionPolicyJson>, PolicyValidator>();

        // Register catalog service
        services.AddSingleton<DetectionPolicyContentProvider>();

        // Register catalog as IDetectionPolicyProvider (SINGLETON)
        services.AddSingleton<IDetectionPolicyProvider>(sp =>
            sp.GetRequiredService<DetectionPolicyContentProvider>());

        // Register transition table validator
        services.AddSingleton<IContentValidator<TransitionTableJson>, TransitionTableValidator>();

        // Register transition table provider
        services.AddSingleton<TransitionTableContentProvider>();

        // Register phase transition service
        services.AddSingleton<PhaseTransitionService>();

        // Register phase transition initializer as a hosted service
        services.AddHostedService<PhaseTransitionInitializer>();

        return services;
    }
}
