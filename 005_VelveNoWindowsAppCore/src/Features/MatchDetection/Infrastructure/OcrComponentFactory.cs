using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Components;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Factory for creating OCR application service components with proper DI policies.
/// </summary>
/// <remarks>
/// <para><strong>FACTORY PATTERN WITH DI INTEGRATION:</strong></para>
/// <para>
/// Each factory method uses <see cref="ActivatorUtilities"/> to construct a new instance from a
/// freshly opened service scope.
/// </para>
/// <para>
/// <strong>Benefits:</strong>
/// </para>
/// <list type="bullet">
/// <item>Type-safe creation via factory methods</item>
/// <item>Encapsulated dependency resolution</item>
/// <item>Component lifetimes tied to tracked scopes</item>
/// </list>
///
/// <para><strong>USAGE PATTERN:</strong></para>
/// <code>
/// // In OCR consumer or coordinator
/// var sampler = factory.CreateSampler(options);
/// var pipeline = factory.CreatePipeline();
/// var aggregator = factory.CreateAggregator(options);
/// var inference = factory.CreateInference();
/// // At match end:
/// await factory.ReleaseScopesAsync();
/// </code>
///
/// <para><strong>SCOPE-OWNED COMPONENT LIFETIMES:</strong></para>
/// <para>
/// Every creation call opens a scope that the factory tracks, so
/// <see cref="ReleaseScopesAsync"/> disposes exactly the scopes opened since the last release,
/// together with whatever the components resolved through them.
/// </para>
/// </remarks>
public sealed class OcrComponentFactory : IOcrComponentFactory
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<OcrComponentFactory> _logger;
    private readonly List<IServiceScope> _scopes = [];
    private readonly object _scopesLock = new();

    /// <summary>
    /// Creates a new instance of the <see cref="OcrComponentFactory"/> class.
    /// </summary>
    /// <param name="scopeFactory">Factory for the scopes owning component lifetimes.</param>
    /// <param name="logger">Diagnostic logger instance.</param>
    public OcrComponentFactory(IServiceScopeFactory scopeFactory, ILogger<OcrComponentFactory> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async ValueTask ReleaseScopesAsync()
    {
        // The list is copied and cleared under the lock, then disposed outside it, so creations
        // that run during a release open fresh scopes that wait for the next release instead of
        // being disposed while in use.
        IServiceScope[] toRelease;
        lock (_scopesLock)
        {
            toRelease = _scopes.ToArray();
            _scopes.Clear();
        }

        foreach (var scope in toRelease)
        {
            try
            {
                // Async disposal is preferred because a scope can hold services that only support
                // async disposal, which synchronous Dispose cannot release.
                if (scope is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync().ConfigureAwait(false);
                }
                else
                {
                    scope.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to dispose an OCR component scope");
            }
        }
    }

    /// <summary>Opens a tracked scope and returns its service provider.</summary>
    private IServiceProvider OpenScope()
    {
        // The scope is tracked before its provider is returned, so a component can never outlive
        // an untracked scope.
        var scope = _scopeFactory.CreateScope();
        lock (_scopesLock)
        {
            _scopes.Add(scope);
        }
        return scope.ServiceProvider;
    }

    /// <inheritdoc />
    public IFrameSampler CreateSampler(OcrConsumerOptions options)
    {
        ValidateOptions(options);

        var serviceProvider = OpenScope();

        _logger.LogTrace("Creating frame sampler with {WindowSize}-frame degradation window",
            options.DegradationSampleWindow);

        // Options are passed as an explicit argument to the constructor, so the sampler gets this
        // instance rather than one resolved from the container.
        return ActivatorUtilities.CreateInstance<FrameSampler>(serviceProvider, options);
    }

    /// <inheritdoc />
    public IOcrPipeline CreatePipeline()
    {
        var serviceProvider = OpenScope();

        _logger.LogTrace("Creating OCR pipeline");

        return ActivatorUtilities.CreateInstance<OcrPipeline>(serviceProvider);
    }

    /// <inheritdoc />
    public IOcrAggregator CreateAggregator(OcrConsumerOptions options)
    {
        ValidateOptions(options);

        var serviceProvider = OpenScope();

        _logger.LogTrace("Creating OCR aggregator with {RetentionSec}s retention window",
            options.DetectionRetentionWindow.TotalSeconds);

        return ActivatorUtilities.CreateInstance<OcrAggregator>(serviceProvider, options);
    }

    /// <inheritdoc />
    public IEventInference CreateInference()
    {
        var serviceProvider = OpenScope();

        _logger.LogTrace("Creating event inference engine");

        // Each creation opens its own scope, so components made in one round never share scoped
        // services with each other.
        return ActivatorUtilities.CreateInstance<EventInference>(serviceProvider);
    }

    /// <inheritdoc />
    public IRegionPlanner CreateRegionPlanner()
    {
        var serviceProvider = OpenScope();

        _logger.LogTrace("Creating region planner");

        return ActivatorUtilities.CreateInstance<RegionPlanner>(serviceProvider);
    }

    /// <summary>
    /// Validates options at factory level for diagnostic purposes.
    /// </summary>
    /// <param name="options">Configuration to validate.</param>
    private void ValidateOptions(OcrConsumerOptions options)
    {
        if (options.QueueDepth <= 0)
            _logger.LogWarning("Invalid QueueDepth {QueueDepth}; consider setting to >= 1", options.QueueDepth);

        if (options.MaxParallelism < 1)
            _logger.LogWarning("Invalid MaxParallelism {MaxParallelism}; consider setting to >= 1", options.MaxParallelism);

        // A window of at least two samples is required here, as the warning states.
        if (options.DegradationSampleWindow < 2)
            _logger.LogWarning("DegradationSampleWindow {Window} too small; consider setting to >= 2", options.DegradationSampleWindow);

        // TotalSeconds is fractional, so a 500 ms window is 0.5 and triggers the warning.
        if (options.DetectionRetentionWindow.TotalSeconds < 1)
            _logger.LogWarning("DetectionRetentionWindow {RetentionSec}s too small; consider setting to >= 1s", options.DetectionRetentionWindow.TotalSeconds);
    }
}
