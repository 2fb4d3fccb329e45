using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application.Handlers;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Infrastructure;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Extensions;

/// <summary>
/// Dependency injection registration for MatchSession feature.
/// Registers match state management and event handling for recording stopped events.
/// </summary>
public static class MatchSessionServiceCollectionExtensions
{
    /// <summary>
    /// Most registrations use TryAdd so a second call, or an earlier override, keeps the first
    /// registration. The two plain AddSingleton calls for IStartupParticipant are the exception and
    /// add a duplicate participant on every call.
    /// </summary>
    public static IServiceCollection AddMatchSessionServices(this IServiceCollection services)
    {
        // MatchSession (SEPARATE vertical) - Match state management
        // MatchStateManager owns the MatchStateChanged EventBus subscription.
        services.TryAddSingleton<MatchStateManager>();

        // Register MatchStateManager as both IMatchStateManager and IMatchStateProvider
        // Also register it as IStartupParticipant for lifecycle management (via singleton registration)
        services.TryAddSingleton<IMatchStateManager>(sp => sp.GetRequiredService<MatchStateManager>());
        // Both interfaces resolve through the concrete singleton, so they share one
        // MatchStateManager instance and one EventBus subscription.
        services.TryAddSingleton<IMatchStateProvider>(sp => sp.GetRequiredService<MatchStateManager>());
        // Plain AddSingleton is required because IStartupParticipant has several implementations;
        // TryAdd would drop this one if another participant were registered first.
        services.AddSingleton<IStartupParticipant>(provider => provider.GetRequiredService<MatchStateManager>());

        // MatchSessionOrchestrator - Translates RecordingStopped → StopAsync on the feed port
        services.TryAddSingleton<IMatchSessionOrchestrator, MatchSessionOrchestrator>();

        // FinalizationJournal — durable record of post-stop processing state.
        services.TryAddSingleton<IFinalizationJournal, FinalizationJournalRepository>();

        // FileSystemRecordingsDirectoryScanner — primitive port behind the
        // FinalizationOrphanSweep participant.
        services.TryAddSingleton<IRecordingsDirectoryScanner, FileSystemRecordingsDirectoryScanner>();

        // MatchSessionSaga - GameExited → BuildOutputFile → FinalizeAsync → Done
        services.TryAddSingleton<MatchSessionSaga>();

        // JournaledFinalizationRunner — the journal-aware caller of IMatchFinalizationPipeline.
        // Resolved by both MatchSessionSaga live path AND by the retry path so the
        // journal transition logic stays in one place.
        services.TryAddSingleton<JournaledFinalizationRunner>();
        // Forwarding to the concrete registration gives the saga and the retry port the same
        // runner instance.
        services.TryAddSingleton<IJournaledFinalizationRunner>(sp => sp.GetRequiredService<JournaledFinalizationRunner>());

        // IFinalizationRetryPort — DI-resolved seam used to re-run finalization
        // for a single match. Bridges to the IJournaledFinalizationRunner abstraction.
        services.TryAddSingleton<IFinalizationRetryPort, FinalizationRetryPort>();

        // RecordingStoppedHandler – tracks recording lifecycle (end timestamp).
        services.TryAddSingleton<RecordingStoppedHandler>();
        // TryAddEnumerable allows many IEventSubscriber entries but skips an exact duplicate, so
        // repeated calls do not subscribe the handler twice.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber, RecordingStoppedHandler>(
            sp => sp.GetRequiredService<RecordingStoppedHandler>()));

        // RecordingStartedHandler – captures recording start data from match-scoped
        // EventBus RecordingStarted events.
        services.TryAddSingleton<RecordingStartedHandler>();
        // The factory returns the already-registered singleton, so the handler resolved directly
        // and the one resolved as a subscriber are the same object.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber, RecordingStartedHandler>(
            sp => sp.GetRequiredService<RecordingStartedHandler>()));

        // InterruptedRecordingRecovery — registered as a singleton but deliberately
        // NOT as IStartupParticipant.
        services.TryAddSingleton<InterruptedRecordingRecovery>();

        // FinalizationOrphanSweep — startup participant.
        services.AddSingleton<IStartupParticipant, FinalizationOrphanSweep>();

        // Returned so registrations can be chained.
        return services;
    }
}
