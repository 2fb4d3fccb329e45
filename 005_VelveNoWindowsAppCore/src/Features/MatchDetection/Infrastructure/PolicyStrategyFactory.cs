/*
 * Builds a new PolicyBasedDetectionStrategy on every call from the injected dependencies and
 * prewarms it before handing it back. CreateAsync wires the strategy, adding a
 * PolicyEventEvaluator only when the policy provider is the concrete
 * DetectionPolicyContentProvider. It then prewarms the strategy for the caller's context and, for
 * most resolutions, a 1080p variant. CreateAndFreezeAsync runs CreateAsync first and then freezes
 * the policy for the match. If freezing fails it only logs a warning, so callers still get a
 * usable but unfrozen strategy.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Strategies;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Фабрика для создания и управления жизненным циклом PolicyBasedDetectionStrategy
/// Обеспечивает консистентное создание с правильными зависимостями и prewarm
/// </summary>
public sealed class PolicyStrategyFactory : IPolicyStrategyFactory
{
    /// <summary>
    /// These dependencies are shared by every strategy this factory creates; the factory itself
    /// caches no strategy between calls.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;
    private readonly IDetectionPolicyProvider _policyProvider;
    private readonly ICatalogProvider _catalogProvider;
    private readonly IEventBus _eventBus;
    private readonly ITriggerCooldownTracker _cooldownTracker;
    private readonly IEventTtlCache _ttlCache;
    private readonly IOptions<DetectionPolicyOptions> _options;
    
    public PolicyStrategyFactory(
        ILoggerFactory loggerFactory,
        IDetectionPolicyProvider policyProvider,
        ICatalogProvider catalogProvider,
        IEventBus eventBus,
        ITriggerCooldownTracker cooldownTracker,
        IEventTtlCache ttlCache,
        IOptions<DetectionPolicyOptions> options)
    {
        _loggerFactory = loggerFactory;
        _policyProvider = policyProvider;
        _catalogProvider = catalogProvider;
        _eventBus = eventBus;
        _cooldownTracker = cooldownTracker;
        _ttlCache = ttlCache;
        _options = options;
    }
    
    /// <summary>
    /// Создает стратегию с инициализацией и прогревом
    /// </summary>
    public async Task<IPolicyDetectionStrategy> CreateAsync(string gameId, DetectionContext context, CancellationToken ct = default)
    {
        // Создаем зависимости
        var logger = _loggerFactory.CreateLogger<PolicyBasedDetectionStrategy>();
        
        // EventEvaluator создается отдельно с правильным CatalogIntegration
        PolicyEventEvaluator? eventEvaluator = null;
        // The evaluator needs the concrete content provider type. For any other
        // IDetectionPolicyProvider implementation the evaluator stays null and null is passed into
        // the strategy.
        if (_policyProvider is DetectionPolicyContentProvider contentProvider)
        {
            // A new CatalogIntegration is built per call over the shared catalog provider, solely
            // to feed this evaluator.
            var catalogIntegration = new CatalogIntegration(
                _loggerFactory.CreateLogger<CatalogIntegration>(),
                _catalogProvider);
            
            eventEvaluator = new PolicyEventEvaluator(
                _loggerFactory.CreateLogger<PolicyEventEvaluator>(),
                _eventBus,
                contentProvider,
                _cooldownTracker,
                _ttlCache,
                catalogIntegration,
                _options);
        }
        
        // Создаем стратегию
        var strategy = new PolicyBasedDetectionStrategy(
            logger,
            _policyProvider,
            _catalogProvider,
            _eventBus,
            _cooldownTracker,
            _ttlCache,
            eventEvaluator);
        
        // Прогреваем кэш для основных контекстов
        var prewarmContexts = GeneratePrewarmContexts(context);
        // The prewarm is awaited before returning, so callers only receive an already warmed
        // strategy. The context sequence is lazy and is produced as PrewarmAsync enumerates it.
        await strategy.PrewarmAsync(gameId, prewarmContexts, ct);
        
        return strategy;
    }
    
    /// <summary>
    /// Создает и зарамораживает политику для матча (рекомендуется для gameplay)
    /// </summary>
    public async Task<IPolicyDetectionStrategy> CreateAndFreezeAsync(string gameId, DetectionContext context, CancellationToken ct = default)
    {
        // The strategy returned here is already prewarmed, so freezing runs on warmed data.
        var strategy = await CreateAsync(gameId, context, ct);
        
        // Критически важно - замораживаем для стабильности детекции
        if (!await strategy.FreezeForMatchAsync(gameId, context, ct))
        {
            // A failed freeze does not throw; the unfrozen strategy is still returned below.
            _loggerFactory.CreateLogger<PolicyStrategyFactory>()
                .LogWarning("Failed to freeze policy for {GameId}, strategy may not detect properly", gameId);
        }
        
        return strategy;
    }
    
    /// <summary>
    /// Yields the base context, plus a 1080p copy unless the base is already 1080 or 1440. For
    /// example, a base of 720 yields 720 and then 1080, while a base of 1440 yields only 1440.
    /// </summary>
    private static IEnumerable<DetectionContext> GeneratePrewarmContexts(DetectionContext baseContext)
    {
        yield return baseContext;
        
        // Добавляем fallback на 1080p если отличается
        if (baseContext.VerticalResolution != 1080 && baseContext.VerticalResolution != 1440)
        {
            // Every field except the vertical resolution is copied unchanged from the base
            // context.
            yield return new DetectionContext(
                baseContext.Locale,
                baseContext.Platform,
                baseContext.Renderer,
                baseContext.AspectRatio,
                1080,
                baseContext.Theme,
                baseContext.DisplayProfile);
        }
    }
}
