/*
 * Builds the agent's dependency-injection graph. AddVelveNoServices calls per-feature helpers and
 * feature extension methods in a fixed sequence, then adds hosted services, diagnostics, host
 * services and shutdown handling. Many concrete classes are registered once as singletons and then
 * exposed under several interfaces through factory lambdas that resolve that same concrete type,
 * so every interface shares one instance and its state. Components that need start and stop hooks
 * are registered as IStartupParticipant, which is a collection service, so those registrations add
 * up instead of replacing each other. Some configuration is read while registering (connection
 * string, games, monitor options), and the database folder is created on disk at that point.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using VelveNo.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Application;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Auth.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using VelveNo.WindowsApp.Core.Features.Catalogs.Extensions;
using VelveNo.WindowsApp.Core.Features.Clips.Application;
using VelveNo.WindowsApp.Core.Features.Clips.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Connectivity.Domain;
using VelveNo.WindowsApp.Core.Features.Connectivity.Infrastructure;
using VelveNo.WindowsApp.Core.Features.DataSync.Application;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Extensions;
using VelveNo.WindowsApp.Core.Features.GameSession.Application;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.GameSession.Infrastructure.Launchers;
using VelveNo.WindowsApp.Core.Features.GameStats.Application;
using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchDeletion;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Extensions;
using VelveNo.WindowsApp.Core.Features.MatchSession.Extensions;
using VelveNo.WindowsApp.Core.Features.Monitoring.Application;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Monitoring.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Recording.Application;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding.Nvenc;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Infrastructure;
using VelveNo.WindowsApp.Core.Features.RankObservation.Application;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Repositories;
using VelveNo.WindowsApp.Core.Features.Updates.Application;
using VelveNo.WindowsApp.Core.Features.MatchShare.Application;
using VelveNo.WindowsApp.Core.Host.Adapters;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc;
using VelveNo.WindowsApp.Core.Host.Ipc.Auth;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Host.Logging;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Http;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Diagnostics;
using VelveNo.WindowsApp.Core.Shared.Gpu;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Eventing;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Gpu;
using VelveNo.WindowsApp.Core.Shared.Security;
using VelveNo.WindowsApp.Data;

namespace VelveNo.WindowsApp.Core.Host;

/// <summary>
/// Public DI registration site for the agent's services.
/// </summary>
public static class CompositionRoot
{
    /// <summary>
    /// Composes the agent's full service graph.
    /// </summary>
    /// <param name="services">Service collection.</param>
    /// <param name="configuration">Application configuration.</param>
    /// <param name="hostEnvironment">Optional host environment.</param>
    /// <returns>Same collection for chaining.</returns>
    public static IServiceCollection AddVelveNoServices(
        this IServiceCollection services,
        IConfiguration configuration,
        IHostEnvironment? hostEnvironment = null)
    {
        // The order of these calls matters where TryAdd is used, because a TryAdd call is skipped
        // when the service already has a registration. Plain AddSingleton calls for a single
        // service resolve to the last one registered. Registrations of IStartupParticipant or
        // IEventSubscriber accumulate, in the order these helpers add them.
        AddDataContext(services, configuration);
        AddLocalDeletionKillSwitch(services, configuration);
        AddSharedInfrastructure(services);
        AddSecurityComponents(services);
        AddSecurityGates(services, configuration);
        AddAuthenticationFeature(services, configuration);
        AddUpdatesFeature(services, configuration);
        AddSettingsFeature(services, configuration);
        AddConnectivityFeature(services, configuration);
        AddCaptureFeature(services, configuration);
        AddUiEventPipeline(services);
        AddRecordingFeature(services, configuration);
        AddMonitoringFeature(services, configuration);
        services.AddCatalogFeature(configuration);
        services.AddDetectionPolicyFeature(configuration);
        services.AddMatchDetectionFeature(configuration);
        services.AddMatchSessionServices();
        services.AddDataSyncApplication(configuration);
        services.AddRankObservation(configuration);
        services.AddGameStatsFeature(configuration);
        services.AddMatchShareFeature(configuration);
        services.AddMatchDeletionFeature(configuration);
        // A hosted service, so the generic host starts it along with the other hosted services,
        // separately from the IStartupParticipant registrations.
        services.AddHostedService<StartupCoordinator>();

        // Runs after every feature helper, so NullFieldReport is used only when nothing earlier
        // registered IFieldReport.
        services.TryAddSingleton<IFieldReport, NullFieldReport>();
        services.TryAddSingleton<FieldDiagnosticsReporter>();
        // The factory returns the concrete singleton, so the reporter resolved as an
        // IEventSubscriber and the one resolved directly are the same object. TryAddEnumerable
        // compares the service and implementation types, so a second identical registration is
        // ignored rather than adding a duplicate subscriber.
        services.TryAddEnumerable(
            ServiceDescriptor.Singleton<IEventSubscriber, FieldDiagnosticsReporter>(sp =>
                sp.GetRequiredService<FieldDiagnosticsReporter>()));

        services.AddHostedService<MachineIdentityReporter>();

        AddHostServices(services);
        AgentShutdown.AddAgentShutdown(services);

        return services;
    }

    internal static IServiceCollection AddLocalDeletionKillSwitch(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Bind leaves any property not present under Storage:Cleanup at its class default, and a
        // missing section leaves all of them at their defaults.
        services.AddOptions<StorageCleanupOptions>()
            .Bind(configuration.GetSection("Storage:Cleanup"));
        services.AddSingleton<IStartupParticipant, LocalDeletionKillSwitchAnnouncer>();
        return services;
    }

    private static IServiceCollection AddDataContext(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Without a "LocalDb" connection string, falls back to a SQLite file under the application
        // data path built by AppPaths.
        var connectionString = configuration.GetConnectionString("LocalDb")
            ?? $"Data Source={AppPaths.Combine("VelveNoLocal.db")}";
        // idempotent first-run
        var dbFilePath = connectionString.Replace("Data Source=", "");
        // Derives the file path by removing the prefix, so "Data Source=C:\data\VelveNoLocal.db"
        // gives "C:\data\VelveNoLocal.db" and the directory "C:\data".
        var dbDirectory = Path.GetDirectoryName(dbFilePath);
        // A bare file name such as "x.db" has an empty directory part, so nothing is created.
        // Directory.CreateDirectory does nothing if the folder already exists, so repeated starts
        // are harmless.
        if (!string.IsNullOrEmpty(dbDirectory))
            Directory.CreateDirectory(dbDirectory);

        // A singleton factory lets singleton services depend on it. Each CreateDbContext call
        // yields a new context that the caller owns and disposes.
        services.AddDbContextFactory<LocalDbContext>(
            options => options.UseSqlite(connectionString),
            lifetime: ServiceLifetime.Singleton);

        services.AddSingleton<ILocalUserRepository, LocalUserRepository>();

        return services;
    }

    private static IServiceCollection AddSharedInfrastructure(this IServiceCollection services)
    {
        // Infrastructure
        services.AddSingleton<IEventBus, InProcessEventBus>();
        // Registered as a startup participant rather than a hosted service, so it runs with the
        // other IStartupParticipant registrations.
        services.AddSingleton<IStartupParticipant, EventSubscriptionsHostedService>();
        // Transient, because HttpClient handler pipelines need a fresh delegating handler instance
        // for each chain that is built.
        services.AddTransient<BearerTokenHandler>();
        services.AddSingleton<IUserContext, UserContextAdapter>();
        // TryAdd keeps any IClock registered before AddVelveNoServices. Nothing earlier in this
        // method registers one, so SystemClock is otherwise the clock.
        services.TryAddSingleton<IClock, SystemClock>();

        // ValidateOnStart moves data-annotation failures in the MediaTools section to host
        // start-up, instead of the first time the options are read.
        services.AddOptions<MediaToolsOptions>()
            .BindConfiguration("MediaTools")
            .ValidateDataAnnotations()
            .ValidateOnStart();
        services.TryAddSingleton<IFileSystemService, FileSystemService>();
        services.TryAddSingleton<IFfmpegRunner, FfmpegRunner>();
        // No validation here, so bad Clips values surface only where the options are consumed.
        services.AddOptions<ClipsOptions>().BindConfiguration("Clips");

        return services;
    }

    private static IServiceCollection AddSecurityComponents(this IServiceCollection services)
    {
        services.AddSingleton<IJwsVerifier, JwsVerifier>();
        services.AddSingleton<IAccessTokenSource, AccessTokenSource>();

        return services;
    }

    private static IServiceCollection AddSecurityGates(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // One AgentGate instance stands behind all four gate interfaces, so state changed through
        // IAuthGate is what IUpdateGate and IEntitlementsGate observe as well.
        services.AddSingleton<AgentGate>();
        services.AddSingleton<IAgentGate>(sp => sp.GetRequiredService<AgentGate>());
        services.AddSingleton<IAuthGate>(sp => sp.GetRequiredService<AgentGate>());
        services.AddSingleton<IUpdateGate>(sp => sp.GetRequiredService<AgentGate>());
        services.AddSingleton<IEntitlementsGate>(sp => sp.GetRequiredService<AgentGate>());

        services.AddSingleton<DatabaseGate>();
        // Resolving the concrete DatabaseGate and IDatabaseGate gives the same singleton.
        services.AddSingleton<IDatabaseGate>(sp => sp.GetRequiredService<DatabaseGate>());

        // Configure binds GatePolicyOptions from the GatePolicy section; a missing section leaves
        // the options at their defaults.
        services.Configure<GatePolicyOptions>(configuration.GetSection("GatePolicy"));
        services.AddSingleton<GatePolicy>();
        services.AddSingleton<IGatePolicy>(sp => sp.GetRequiredService<GatePolicy>());

        return services;
    }

    private static IServiceCollection AddAuthenticationFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddSingleton<ITokenRepository, InMemoryTokenRepository>();
        services.AddSingleton<FirebaseTokenDecoder>();
        // The decoder is resolved through the concrete singleton, so ITokenValidator and
        // FirebaseTokenDecoder are one object.
        services.AddSingleton<ITokenValidator>(sp => sp.GetRequiredService<FirebaseTokenDecoder>());
        services.AddSingleton<GrpcAuthenticationProvider>();
        services.AddSingleton<IAuthenticationProvider>(sp => sp.GetRequiredService<GrpcAuthenticationProvider>());
        // One provider instance serves both authentication calls and auth-status handling, so
        // status changes seen by one role are visible to the other.
        services.AddSingleton<IAuthStatusHandler>(sp => sp.GetRequiredService<GrpcAuthenticationProvider>());
        // Built by a factory because the ledger file path is a plain argument, not a service. The
        // file sits at auth/pending-sign-outs.json under the AppPaths root.
        services.AddSingleton<IOfflineRevocationLedger>(sp =>
            new FileOfflineRevocationLedger(
                AppPaths.Combine("auth", "pending-sign-outs.json"),
                sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FileOfflineRevocationLedger>>()));
        services.AddSingleton<IIdentityContext, IdentityContext>();
        services.AddSingleton<IRuntimeGuards, RuntimeGuards>();
        services.AddSingleton<AuthenticationOrchestrator>();
        services.AddSingleton<ICurrentUserService, CurrentUserService>();

        // These four handlers are registered only as startup participants. They are created when
        // the participant collection is resolved, not when the container is built.
        services.AddSingleton<IStartupParticipant, UserPersistenceEventHandler>();
        services.AddSingleton<IStartupParticipant, UserAuthenticatedEventHandler>(); 
        services.AddSingleton<IStartupParticipant, UserLoggedOutEventHandler>();
        services.AddSingleton<IStartupParticipant, OfflineSessionBootstrap>();

        return services;
    }

    private static IServiceCollection AddUpdatesFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services.AddSingleton<UpdateOrchestrator>();
        return services;
    }

    private static IServiceCollection AddSettingsFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Entitlements:GracePeriodHours, in this same section, is read directly in
        // AddConnectivityFeature rather than through these options.
        services.Configure<EntitlementsOptions>(configuration.GetSection("Entitlements"));

        services.AddSingleton<ISettingsStore, SqliteSettingsStore>();
        services.AddSingleton<ISettingsValidator, SettingsValidator>();
        services.AddSingleton<ISettingsPathValidator, SettingsPathValidator>();
        services.AddSingleton<SettingsSchemaBuilder>();
        services.AddSingleton<IDefaultSettingsProvider, DefaultSettingsProvider>();
        services.AddSingleton<IEffectiveSettingsProvider, EffectiveSettingsProvider>();
        services.AddSingleton<SettingsChangePublisher>();
        services.AddSingleton<SettingsApplicationService>();
        services.AddSingleton<RecordingsFolderResolver>();
        services.AddSingleton<IConfigFacade, ConfigFacade>();

        services.AddSingleton<ISessionClockFactory, SessionClockFactory>();

        return services;
    }

    private static IServiceCollection AddCaptureFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Bind without validation means values absent from Capture:StallWatchdog keep their class
        // defaults.
        services.AddOptions<CaptureStallWatchdogOptions>()
            .Bind(configuration.GetSection("Capture:StallWatchdog"));

        services.AddSingleton<D3D11DeviceProvider>();
        // The device provider is one singleton exposed under two interfaces, so device state
        // reported through IGraphicsDeviceStatus belongs to the same device handed out by
        // ID3D11DeviceProvider.
        services.AddSingleton<ID3D11DeviceProvider>(sp => sp.GetRequiredService<D3D11DeviceProvider>());
        services.AddSingleton<IGraphicsDeviceStatus>(sp => sp.GetRequiredService<D3D11DeviceProvider>());
        services.AddSingleton<IGpuMemoryProbe, GpuMemoryProbe>();

        // Both registrations are transient and the interface factory resolves the transient
        // concrete type. Each consumer of IFrameBus therefore gets its own new FrameBus, not a
        // shared one.
        services.AddTransient<FrameBus>();
        services.AddTransient<IFrameBus>(sp => sp.GetRequiredService<FrameBus>());

        // Transient factories give each caller a fresh factory object.
        services.AddTransient<IWgcCaptureManagerFactory, WgcCaptureManagerFactory>();
        services.AddTransient<ICaptureFrameSourceFactory, WgcFrameSourceFactory>();

        return services;
    }

    private static IServiceCollection AddUiEventPipeline(
        this IServiceCollection services)
    {
        services.AddSingleton<UiEventHub>();
        // The hub is shared: whatever is written through IUiEventSink goes into the same
        // UiEventHub singleton.
        services.AddSingleton<IUiEventSink>(sp => sp.GetRequiredService<UiEventHub>());
        services.AddSingleton<IUiEventPublisher, UiEventPublisher>();

        services.AddSingleton<EventProjectors>();
        // Resolving the bootstrapper forces the EventProjectors singleton to be constructed as a
        // constructor dependency.
        services.AddSingleton<IStartupParticipant, ProjectorsBootstrapper>();

        return services;
    }

    /// <summary>
    /// Has no start work, since EventProjectors is already built by constructor injection when the
    /// participant is created. Stop disposes it during the Messaging stage, at priority 10, the
    /// same values the flow logger bootstrapper uses.
    /// </summary>
    private sealed class ProjectorsBootstrapper(EventProjectors projectors) : IStartupParticipant
    {
        public string Name => "Event Projectors";
        public StartupStages Stage => StartupStages.Messaging;
        public int Priority => 10;

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken)
        {
            projectors.Dispose();
            return Task.CompletedTask;
        }
    }

    private static IServiceCollection AddRecordingFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Configure actions run in registration order, so these defaults are applied first and
        // Bind then overwrites only the keys present under Encoder. For example, a section
        // containing just "Crf": 28 yields Crf 28, Preset "medium", MaxThreads 4 and hardware
        // acceleration preferred.
        services.AddOptions<EncoderOptions>()
            .Configure(options =>
            {
                options.PreferHardwareAcceleration = true;
                options.MaxThreads = 4;
                options.Preset = "medium";
                options.Crf = 23;
            })
            .Bind(configuration.GetSection("Encoder"));

        services.AddSingleton<NvEncApiProvider>();
        services.AddSingleton<INvEncApiProvider>(sp => sp.GetRequiredService<NvEncApiProvider>());
        // The device provider is passed as a delegate, so it is resolved only when the probe
        // invokes it, not when the probe itself is constructed.
        services.AddSingleton<INativeEncoderProbe>(sp => new NvencSmokeProbe(
            sp.GetRequiredService<ILoggerFactory>(),
            () => sp.GetRequiredService<ID3D11DeviceProvider>(),
            sp.GetRequiredService<IOptions<MediaToolsOptions>>(),
            sp.GetRequiredService<INvEncApiProvider>()));
        // IHardwareEncoderGate is registered further down, but plain singleton factories run at
        // first resolution, so the registration order inside this method does not matter here.
        services.AddSingleton<IEncoderFactory>(sp => new EncoderFactory(
            sp.GetRequiredService<ILoggerFactory>(),
            sp.GetRequiredService<IOptions<EncoderOptions>>(),
            () => sp.GetRequiredService<ID3D11DeviceProvider>(),
            sp.GetRequiredService<IOptions<MediaToolsOptions>>(),
            sp.GetRequiredService<IHardwareEncoderGate>(),
            sp.GetRequiredService<INvEncApiProvider>()));
        services.AddSingleton<EncoderProbe>();

        services.AddSingleton<IAudioDeviceManager, AudioDeviceManager>();
        services.AddSingleton<IAudioCapture, MultiTrackAudioCapture>();
        services.AddSingleton<IInputCapture, SdlInputCapture>();

        services.AddSingleton<IInputSerializer, JsonInputSerializer>();

        services.AddSingleton<IRecordingRuntimeFactory, RecordingRuntimeFactory>();
        services.AddSingleton<IRecordingOrchestrator, RecordingOrchestrator>();
        // Scoped, so it must be resolved inside a service scope, and each scope gets its own
        // instance.
        services.AddScoped<RecordingFinalizationService>();
        services.AddSingleton<IInterruptedRecordingSalvager, InterruptedRecordingSalvager>();

        services.AddSingleton<AutoRecordGate>();
        services.AddSingleton<IAutoRecordGate>(sp => sp.GetRequiredService<AutoRecordGate>());
        // The same AutoRecordGate instance is both the gate other services query and a startup
        // participant, so start-up work sets the state the gate reports.
        services.AddSingleton<IStartupParticipant>(sp => sp.GetRequiredService<AutoRecordGate>());

        services.AddSingleton<HardwareEncoderGate>();
        services.AddSingleton<IHardwareEncoderGate>(sp => sp.GetRequiredService<HardwareEncoderGate>());
        // Same pattern as the auto-record gate. EncoderFactory receives this instance through
        // IHardwareEncoderGate.
        services.AddSingleton<IStartupParticipant>(sp => sp.GetRequiredService<HardwareEncoderGate>());

        return services;
    }

    private static IServiceCollection AddHostServices(
        this IServiceCollection services)
    {
        services.AddSingleton<FlowEventLogger>();
        // Resolving the bootstrapper constructs the FlowEventLogger singleton.
        services.AddSingleton<IStartupParticipant, FlowEventLoggerBootstrapper>();
        return services;
    }

    /// <summary>
    /// FlowEventLogger subscribes when it is built; this participant builds it at start and
    /// disposes it at stop, in the Messaging stage.
    /// </summary>
    private sealed class FlowEventLoggerBootstrapper(FlowEventLogger flowLogger) : IStartupParticipant
    {
        public string Name => "Flow Event Logger";
        public StartupStages Stage => StartupStages.Messaging;
        public int Priority => 10;

        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The flow logger is disposed when this participant is stopped.
            flowLogger.Dispose();
            return Task.CompletedTask;
        }
    }

    private static IServiceCollection AddMonitoringFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Read once, while registering; a missing Games section gives an empty list. The process
        // monitor below receives this list as read, not the result of SupportedGames.Watched that
        // is registered here.
        var gameDefinitions = configuration.GetSection("Games").Get<List<GameDefinition>>() ?? [];
        services.AddSingleton<IEnumerable<GameDefinition>>(SupportedGames.Watched(gameDefinitions));

        // Registered as a plain instance rather than as IOptions, so these values stay fixed for
        // the process. A missing section falls back to ProcessMonitorOptions.Default.
        var processMonitorOptions = configuration.GetSection("Monitoring:ProcessMonitor").Get<ProcessMonitorOptions>()
                                    ?? ProcessMonitorOptions.Default;
        services.AddSingleton(processMonitorOptions);

        var windowMonitorOptions = configuration.GetSection("Monitoring:WindowMonitor").Get<WindowMonitorOptions>()
                                   ?? WindowMonitorOptions.Default;
        services.AddSingleton(windowMonitorOptions);

        // A factory is used because the game list is a captured local value, not a container
        // service.
        services.AddSingleton<IGameProcessMonitor>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<GameProcessMonitor>>();
            var options = sp.GetRequiredService<ProcessMonitorOptions>();
            return new GameProcessMonitor(gameDefinitions, options, logger);
        });
        services.AddSingleton<IWindowMonitor>(sp =>
        {
            var logger = sp.GetRequiredService<ILogger<Features.Monitoring.Infrastructure.WindowMonitor>>();
            var options = sp.GetRequiredService<WindowMonitorOptions>();
            return new Features.Monitoring.Infrastructure.WindowMonitor(logger, options);
        });

        services.AddSingleton<GameSessionOrchestrator>();
        // The concrete orchestrator and its interface resolve to one singleton.
        services.AddSingleton<IGameSessionOrchestrator>(sp => sp.GetRequiredService<GameSessionOrchestrator>());
        services.AddSingleton<IGameSessionQuery, InMemoryGameSessionQuery>();

        services.AddSingleton<IGameTextLanguageResolver, LauncherGameTextLanguageResolver>();
        services.AddSingleton<GameTextLanguageTracker>();
        services.AddSingleton<IGameTextLanguageQuery>(sp => sp.GetRequiredService<GameTextLanguageTracker>());
        // The tracker is one singleton that answers language queries and also receives events as
        // an IEventSubscriber. TryAddEnumerable prevents a duplicate subscriber entry.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IEventSubscriber, GameTextLanguageTracker>(
            sp => sp.GetRequiredService<GameTextLanguageTracker>()));

        // ActivatorUtilities takes the supplied Lazy for the matching constructor parameter and
        // resolves every other parameter from the container. The Lazy resolves the recording
        // orchestrator only when its Value is first read, not when the worker is built.
        services.AddSingleton<IStartupParticipant>(sp =>
            ActivatorUtilities.CreateInstance<GameMonitorWorker>(
                sp,
                new Lazy<IRecordingOrchestrator>(() => sp.GetService<IRecordingOrchestrator>()!)));

        return services;
    }

    internal static IServiceCollection AddAgentDataProtection(this IServiceCollection services)
    {
        // The application name isolates protected payloads, so data protected under
        // "VelveNo.Agent" cannot be unprotected by a data-protection setup that uses a different
        // application name.
        services.AddDataProtection().SetApplicationName("VelveNo.Agent");
        return services;
    }

    private static IServiceCollection AddConnectivityFeature(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Data protection is set up here, as part of the connectivity feature.
        services.AddAgentDataProtection();
        
        services.AddSingleton<ConnectivityService>();
        services.AddSingleton<IConnectivityService>(sp => sp.GetRequiredService<ConnectivityService>());
        // One ConnectivityService instance serves as both the connectivity query service and a
        // startup participant.
        services.AddSingleton<IStartupParticipant>(sp => sp.GetRequiredService<ConnectivityService>());

        services.AddSingleton<IEntitlementsCache, EntitlementsCache>();

        // The setting is read when the policy is first resolved, and defaults to 72 hours. For
        // example, a value of 24 gives a TimeSpan of one day, while a value that cannot convert to
        // int makes that resolution throw.
        services.AddSingleton<IGracePeriodPolicy>(sp => new GracePeriodPolicy(
            sp.GetRequiredService<ILogger<GracePeriodPolicy>>(),
            TimeSpan.FromHours(configuration.GetValue<int>("Entitlements:GracePeriodHours", 72))));
        services.AddSingleton<IEntitlementsProvider, OfflineAwareEntitlementsProvider>();

        // Registers IHttpClientFactory and its default named-client support.
        services.AddHttpClient();

        return services;
    }
}
