/*
 * Registers the match-detection feature in a dependency-injection container. It binds options from
 * the "MatchDetection" configuration section, registers OCR, surface-conversion, catalog and
 * policy services as singletons, wires up coordinators and hosted services, and adds three health
 * checks. AddMatchDetectionFeature runs the private steps in a fixed order and returns the same
 * collection so calls can be chained. Most registrations use TryAdd, so a service an earlier
 * caller already registered keeps that earlier registration. The file also holds three hosted
 * services that do nothing on start or stop, and an OCR health check that reports the engine's
 * identity.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application.Policies;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Extensions;

public static class MatchDetectionServiceCollectionExtensions
{
    /// <summary>
    /// If a configuration section is missing, its options type keeps its default values. Options
    /// marked ValidateOnStart are then checked against those defaults when the host starts.
    /// </summary>
    public static IServiceCollection AddMatchDetectionFeature(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddMatchDetectionConfiguration(configuration);
        services.AddMatchDetectionPorts();
        services.AddGameDetectionStrategies();
        services.AddMatchDetectionApplication();
        services.AddMatchDetectionHealthChecks();

        return services;
    }

    private static IServiceCollection AddMatchDetectionConfiguration(this IServiceCollection services, IConfiguration configuration)
    {
        // ValidateDataAnnotations checks the attributes on the options type. ValidateOnStart makes
        // an invalid value fail host startup instead of failing on the first read of Value.
        services.AddOptions<OcrConsumerOptions>()
            .Bind(configuration.GetSection("MatchDetection:OcrConsumer"))
            .ValidateDataAnnotations()
            .ValidateOnStart();
        // TryAddEnumerable adds this validator alongside other validators for this options type and
        // skips it only if this same validator is already registered.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IValidateOptions<OcrConsumerOptions>,
            OcrConsumerOptionsValidator>());

        // This binds the whole "MatchDetection" section with no validation, so bad values here are
        // not rejected at startup.
        services.AddOptions<MatchDetectionOptions>()
            .Bind(configuration.GetSection("MatchDetection"));

        // No data annotations are checked here. At start, only the IValidateOptions validators
        // registered for this options type run.
        services.AddOptions<SessionDetectionCoordinatorOptions>()
            .Bind(configuration.GetSection("MatchDetection:Coordinator"))
            .ValidateOnStart();

        services.AddOptions<PaddleOcrOptions>()
            .Bind(configuration.GetSection("MatchDetection:PaddleOcr"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        services.AddOptions<SurfaceConverterOptions>()
            .Bind(configuration.GetSection("MatchDetection:SurfaceConverter"))
            .ValidateDataAnnotations()
            .ValidateOnStart();

        return services;
    }

    private static IServiceCollection AddMatchDetectionPorts(this IServiceCollection services)
    {
        // GetService returns null when no IClock is registered, so a missing clock does not fail
        // this resolution; a missing logger does.
        services.TryAddSingleton(provider => new OcrPerformanceSummary(
            provider.GetRequiredService<ILogger<OcrPerformanceSummary>>(),
            provider.GetService<IClock>()));
        // A factory is used so the adapter gets the resolved PaddleOcrOptions value and the shared
        // OcrPerformanceSummary. IOptions<T>.Value is read once, when this singleton is first
        // built, so later configuration changes do not reach the adapter.
        services.TryAddSingleton<IOcrDetectionPort>(provider =>
        {
            var logger = provider.GetRequiredService<ILogger<PaddleOcrAdapter>>();
            var options = provider.GetRequiredService<IOptions<PaddleOcrOptions>>().Value;
            return new PaddleOcrAdapter(logger, options,
                summary: provider.GetRequiredService<OcrPerformanceSummary>());
        });

        services.TryAddSingleton<ISurfaceConverter, WgcSurfaceConverter>();
        services.TryAddSingleton<IOcrMetricsCollector, OcrMetricsCollector>();
        services.TryAddSingleton<ICatalogProvider, GameCatalogProvider>();
        services.TryAddSingleton<IPolicyStrategyFactory, PolicyStrategyFactory>();
        services.TryAddSingleton<IOcrComponentFactory, OcrComponentFactory>();
        services.TryAddSingleton<ISamplingPolicy, SamplingPolicy>();
        services.AddPolicyEvaluation();
        return services;
    }

    private static IServiceCollection AddGameDetectionStrategies(this IServiceCollection services)
    {
        return services;
    }

    private static IServiceCollection AddMatchDetectionApplication(this IServiceCollection services)
    {
        services.TryAddSingleton<OcrFrameConsumer>();
        services.TryAddSingleton<SessionDetectionCoordinator>();
        services.TryAddSingleton<PolicySwitchCoordinator>();
        services.TryAddSingleton<IMatchDetectorFactory, MatchDetectorFactory>();
        // The ready-made default instance is registered, not options bound from configuration.
        services.TryAddSingleton(MatchStateOptions.Default);
        services.TryAddSingleton<RecordingFailurePolicy>();
        services.TryAddSingleton<MatchLifecyclePolicy>();
        services.AddHostedService<PolicyActivatorService>();
        // The hosted-service registration forwards to this singleton, so the host's start/stop
        // calls and any code that injects MatchDetectionService reach the same instance. A plain
        // AddHostedService<MatchDetectionService>() would build a second one.
        services.TryAddSingleton<MatchDetectionService>();
        services.AddHostedService<MatchDetectionService>(provider =>
            provider.GetRequiredService<MatchDetectionService>());

        services.AddHostedService<OcrFrameConsumerHostedService>();
        services.AddHostedService<SessionDetectionCoordinatorHostedService>();
        services.AddHostedService<PolicySwitchCoordinatorHostedService>();

        return services;
    }

    private static IServiceCollection AddMatchDetectionHealthChecks(this IServiceCollection services)
    {
        // The tags let health endpoints run checks by group, such as all "ready" checks or all
        // "live" checks.
        services.AddHealthChecks()
            .AddCheck<OcrEngineHealthCheck>("ocr_engine", tags: ["ocr", "ready"])
            .AddCheck<SurfaceConverterHealthCheck>("surface_converter", tags: ["gpu", "ready"])
            .AddCheck<SessionDetectionHealthCheck>("session_detection", tags: ["ocr", "live"]);

        return services;
    }
}

/// <summary>
/// Start and stop do nothing. The host resolves every hosted service at startup, and that
/// resolution is what constructs the OcrFrameConsumer singleton and its dependencies.
/// </summary>
internal sealed class OcrFrameConsumerHostedService : IHostedService
{
    private readonly OcrFrameConsumer _consumer;

    public OcrFrameConsumerHostedService(OcrFrameConsumer consumer)
    {
        _consumer = consumer;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// As with the OCR consumer wrapper, resolving this at host start constructs the
/// SessionDetectionCoordinator singleton; start and stop do nothing.
/// </summary>
internal sealed class SessionDetectionCoordinatorHostedService : IHostedService
{
    private readonly SessionDetectionCoordinator _coordinator;

    public SessionDetectionCoordinatorHostedService(SessionDetectionCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Resolving this at host start constructs the PolicySwitchCoordinator singleton; start and stop do
/// nothing.
/// </summary>
internal sealed class PolicySwitchCoordinatorHostedService : IHostedService
{
    private readonly PolicySwitchCoordinator _coordinator;

    public PolicySwitchCoordinatorHostedService(PolicySwitchCoordinator coordinator)
    {
        _coordinator = coordinator;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

internal sealed class OcrEngineHealthCheck : IHealthCheck
{
    private readonly IOcrDetectionPort _ocrEngine;

    public OcrEngineHealthCheck(IOcrDetectionPort ocrEngine)
    {
        _ocrEngine = ocrEngine;
    }

    /// <summary>
    /// Any exception, from verification or from reading engine properties, becomes an Unhealthy
    /// result that carries the exception.
    /// </summary>
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the PaddleOcrAdapter is actively verified. Other engines are reported healthy
            // as long as their properties can be read.
            if (_ocrEngine is PaddleOcrAdapter paddle)
            {
                paddle.VerifyComponent();
            }

            // component_state is "ready" only for an initialized PaddleOcrAdapter. For an
            // uninitialized adapter or any other engine, the null-conditional gives null or false,
            // which is not true, so the value is "verified".
            var data = new Dictionary<string, object>
            {
                ["engine_id"] = _ocrEngine.EngineId,
                ["engine_version"] = _ocrEngine.EngineVersion,
                ["component_state"] = (_ocrEngine as PaddleOcrAdapter)?.IsInitialized == true
                    ? "ready" : "verified",
            };

            if (_ocrEngine.Model.HasValue)
            {
                data["model"] = _ocrEngine.Model.Value.Name;
            }

            var description = (_ocrEngine as PaddleOcrAdapter)?.IsInitialized == true
                ? "OCR engine is ready"
                : "OCR component integrity verified; native engines initialize on demand";
            return Task.FromResult(HealthCheckResult.Healthy(description, data));
        }
        catch (Exception ex)
        {
            return Task.FromResult(HealthCheckResult.Unhealthy(
                "OCR engine check failed", ex));
        }
    }
}
