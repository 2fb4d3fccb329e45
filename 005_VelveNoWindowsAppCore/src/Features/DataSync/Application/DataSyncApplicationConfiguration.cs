/*
 * Registers the DataSync feature: the infrastructure services first, then the scoped application
 * services, the event handlers, upload pacing and, unless configuration turns it off, the outbox
 * worker. Each handler and the pacer is one singleton that is also exposed as an IEventSubscriber,
 * so code that resolves it directly and the event subscriber list share one instance. The two
 * overloads register the same services. They differ only in whether a caller-supplied HttpClient
 * setup is passed on to the infrastructure.
 */
namespace VelveNo.WindowsApp.Core.Features.DataSync.Application;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.BackgroundServices;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Handlers;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

/// <summary>
/// Composes DataSync application services around the infrastructure transport and
/// startup flush paths.
/// </summary>
public static class DataSyncApplicationConfiguration
{
    /// <summary>
    /// Registers sync infrastructure followed by planner, sync service, handlers, and outbox worker.
    /// </summary>
    public static IServiceCollection AddDataSyncApplication(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // The transport and infrastructure services are registered before the application services
        // that sit on top of them.
        DataSyncServiceConfiguration.AddDataSyncServices(services, configuration);
        services.AddScoped<ISyncPlanner, SyncPlanner>();
        services.AddScoped<IMatchSyncService, MatchSyncService>();
        services.AddScoped<IOutboxEntryHandler, OutboxEntryHandler>();
        services.AddScoped<ILocalRecordingCleanupService, LocalRecordingCleanupService>();
        services.AddScoped<IMatchUploadRecovery, MatchUploadRecovery>();
        // The concrete handler is registered once. The subscriber entry below resolves it from the
        // container rather than building a second copy.
        services.TryAddSingleton<MatchFinalizedHandler>();
        // TryAddEnumerable skips an entry whose service and implementation types are already
        // registered, so calling this method again adds no duplicate subscriber.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber, MatchFinalizedHandler>(
            sp => sp.GetRequiredService<MatchFinalizedHandler>()));
        services.TryAddSingleton<MatchFilesSyncedHandler>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber, MatchFilesSyncedHandler>(
            sp => sp.GetRequiredService<MatchFilesSyncedHandler>()));
        AddUploadPacing(services);
        // A missing "DataSync" section gives null here.
        var options = configuration.GetSection("DataSync").Get<DataSyncOptions>();
        // The null case falls through to true, so the worker is on by default. Only an explicit
        // EnableBackgroundWorker of false leaves it out.
        if (options?.EnableBackgroundWorker ?? true)
        {
            // Background side effect participants must be part of startup
            // participant collection, not only generic hosted services.
            services.AddSingleton<IStartupParticipant, OutboxWorker>();
        }
        return services;
    }

    /// <summary>
    /// Adds DataSync with an optional caller-owned HttpClient pipeline.
    /// </summary>
    public static IServiceCollection AddDataSyncApplication(
        this IServiceCollection services,
        IConfiguration configuration,
        Action<IServiceProvider, HttpClient>? configureHttpClient)
    {
        // The only difference from the other overload: configureHttpClient goes to the
        // infrastructure registration. Everything after this line repeats that overload and should
        // be kept in step with it.
        DataSyncServiceConfiguration.AddDataSyncServices(services, configuration, configureHttpClient);
        services.AddScoped<ISyncPlanner, SyncPlanner>();
        services.AddScoped<IMatchSyncService, MatchSyncService>();
        services.AddScoped<IOutboxEntryHandler, OutboxEntryHandler>();
        services.AddScoped<ILocalRecordingCleanupService, LocalRecordingCleanupService>();
        services.AddScoped<IMatchUploadRecovery, MatchUploadRecovery>();
        services.TryAddSingleton<MatchFinalizedHandler>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber, MatchFinalizedHandler>(
            sp => sp.GetRequiredService<MatchFinalizedHandler>()));
        services.TryAddSingleton<MatchFilesSyncedHandler>();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber, MatchFilesSyncedHandler>(
            sp => sp.GetRequiredService<MatchFilesSyncedHandler>()));
        AddUploadPacing(services);
        var options = configuration.GetSection("DataSync").Get<DataSyncOptions>();
        if (options?.EnableBackgroundWorker ?? true)
        {
            // Background side effect participants must be part of startup
            // participant collection, not only generic hosted services.
            services.AddSingleton<IStartupParticipant, OutboxWorker>();
        }
        return services;
    }

    /// <summary>
    /// Shared by both overloads so that the pacer, its interface and its subscriber entry all
    /// resolve to one object.
    /// </summary>
    private static void AddUploadPacing(IServiceCollection services)
    {
        // The pacer is built by hand. GetService returns null when the session query is not
        // registered, and the clock falls back to SystemClock. The recording orchestrator is
        // wrapped in Lazy, so it is only looked up when the pacer first reads it, not when the
        // pacer is created.
        services.TryAddSingleton(sp => new UploadPacer(
            sp.GetService<IGameSessionQuery>(),
            new Lazy<IRecordingOrchestrator?>(() => sp.GetService<IRecordingOrchestrator>()),
            sp.GetRequiredService<IEventBus>(),
            sp.GetService<IClock>() ?? new SystemClock(),
            sp.GetRequiredService<IOptions<DataSyncOptions>>(),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<UploadPacer>>(),
            null));
        // Forwards the interface to the same singleton, so pacing state is not split across two
        // instances.
        services.TryAddSingleton<IUploadPacer>(sp => sp.GetRequiredService<UploadPacer>());
        // Also subscribes that same pacer instance to events.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber, UploadPacer>(
            sp => sp.GetRequiredService<UploadPacer>()));
    }
}
