/*
 * Extends the generic host with a Kestrel server that serves the agent's gRPC services and an HTTP
 * /health check, listening only on the loopback address. The Kestrel step picks the port. The
 * services step registers one shared instance of each gRPC service and adds a startup participant.
 * The pipeline step maps those same types as endpoints. Call UseVelvenoGrpcKestrel before the host
 * is built, because each step here only queues configuration that runs during the build.
 */
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelveNo.WindowsApp.Core.Host.Ipc.Security;
using VelveNo.WindowsApp.Core.Host.Ipc.Services;
using VelveNo.WindowsApp.Core.Host.Startup;
using System.Net;

namespace VelveNo.WindowsApp.Core.Host.Ipc
{
    public static class GrpcKestrel
    {
        /// <summary>
        /// Name of the environment variable read for the non-Development listening port; its value
        /// goes through ResolveIpcPort.
        /// </summary>
        public const string IpcPortEnvVar = "VELVENO_IPC_PORT";

        /// <summary>Returns 0 when the value is missing or not a valid port.</summary>
        internal static int ResolveIpcPort(string? value)
        {
            // TryParse fails on null, empty or non-numeric text, and the range check rejects
            // values no TCP port can have: "50100" gives 50100, while "0", "-5", "65536" and "abc"
            // all give 0.
            if (!int.TryParse(value, out var port) || port <= 0 || port > 65535)
                return 0;
            return port;
        }

        public static IHostBuilder UseVelvenoGrpcKestrel(this IHostBuilder host)
        {
            host.ConfigureWebHostDefaults(web =>
            {
                web.ConfigureKestrel(k =>
                {
                    // The port choice reads the raw variable, while the pipeline below asks the
                    // host environment; both branches bind loopback only.
                    if (string.Equals(
                            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"),
                            "Development", StringComparison.OrdinalIgnoreCase))
                    {
                        // Dev: fixed loopback, no token. Lets grpcurl run on the fixed port
                        // without a token. Never set DOTNET_ENVIRONMENT=Development in prod.
                        k.Listen(IPAddress.Loopback, 50051, o =>
                            o.Protocols = HttpProtocols.Http2);
                    }
                    else
                    {
                        // Prod/no-env: env-assigned loopback port.
                        // 127.0.0.1 ONLY — never 0.0.0.0.
                        var port = ResolveIpcPort(
                            Environment.GetEnvironmentVariable(IpcPortEnvVar));
                        // With a missing or invalid variable the port is 0, so Kestrel binds a
                        // port the operating system picks. HTTP/2 only on a plain endpoint means
                        // clients, /health pollers included, must speak HTTP/2 without TLS.
                        k.Listen(IPAddress.Loopback, port, o =>
                            o.Protocols = HttpProtocols.Http2);
                    }
                });

                web.ConfigureServices(services =>
                {
                    // Setting MaxReceiveMessageSize/MaxSendMessageSize in AddGrpc governs every
                    // service registered below — no per-service tuning needed.
                    services.AddSingleton<SessionTokenProvider>();
                    services.AddGrpc(o =>
                    {
                        o.EnableDetailedErrors = true;
                        // 10 * 1024 * 1024 is 10,485,760 bytes; a larger message fails the call
                        // instead of being read or sent.
                        o.MaxReceiveMessageSize = 10 * 1024 * 1024; // 10 MB inbound cap
                        o.MaxSendMessageSize = 10 * 1024 * 1024; // 10 MB outbound cap
                    });
                    // As singletons, gRPC serves all calls with one instance per type, so state a
                    // service keeps lasts for the host's life; each type must also be mapped in
                    // Configure to be reachable.
                    services.AddSingleton<AuthGrpcService>();
                    services.AddSingleton<StatusGrpcService>();
                    services.AddSingleton<GameGrpcService>();
                    // The game service follows the game from bus events, so it is built at start.
                    services.AddSingleton<IStartupParticipant, GameStateBootstrapper>();
                    services.AddSingleton<RecordingGrpcService>();
                    services.AddSingleton<SettingsGrpcService>();
                    services.AddSingleton<UiEventsGrpcService>();
                    services.AddSingleton<EntitlementsGrpcService>();
                    services.AddSingleton<AudioGrpcService>();
                    services.AddSingleton<SyncGrpcService>();
                    services.AddSingleton<MatchGrpcService>();
                    services.AddSingleton<StorageGrpcService>();
                    // Production implementation of the storage cleanup dry run.
                    services.AddSingleton<IStorageCleanupDryRun>(VelveNo.WindowsApp.Core.Host.Ipc.Services.FileStorageCleanupDryRun.Create);
                    services.AddSingleton<GameStatsGrpcService>();
                    services.AddSingleton<MatchShareGrpcService>();
                    services.AddSingleton<DashboardGrpcService>();
                    services.AddSingleton<AnalysisGrpcService>();
                    services.AddSingleton<ClipGrpcService>();
                    services.AddSingleton<LifecycleGrpcService>();
                });

                web.Configure((ctx, app) =>
                {
                    // Outside Development SessionAuthMiddleware is added before routing, so it
                    // sees every request, /health included, before any endpoint is chosen.
                    if (ctx.HostingEnvironment.IsDevelopment())
                        app.UseDeveloperExceptionPage();
                    else
                        app.UseMiddleware<SessionAuthMiddleware>();

                    app.UseRouting();
                    app.UseEndpoints(endpoints =>
                    {
                        endpoints.MapGrpcService<AuthGrpcService>();
                        endpoints.MapGrpcService<StatusGrpcService>();
                        endpoints.MapGrpcService<GameGrpcService>();
                        endpoints.MapGrpcService<RecordingGrpcService>();
                        endpoints.MapGrpcService<SettingsGrpcService>();
                        endpoints.MapGrpcService<UiEventsGrpcService>();
                        endpoints.MapGrpcService<EntitlementsGrpcService>();
                        endpoints.MapGrpcService<AudioGrpcService>();
                        endpoints.MapGrpcService<SyncGrpcService>();
                        endpoints.MapGrpcService<MatchGrpcService>();
                        endpoints.MapGrpcService<StorageGrpcService>();
                        endpoints.MapGrpcService<GameStatsGrpcService>();
                        endpoints.MapGrpcService<MatchShareGrpcService>();
                        endpoints.MapGrpcService<DashboardGrpcService>();
                        endpoints.MapGrpcService<AnalysisGrpcService>();
                        endpoints.MapGrpcService<ClipGrpcService>();
                        endpoints.MapGrpcService<LifecycleGrpcService>();

                        // Health endpoint for readiness polling (HTTP, separate from gRPC)
                        endpoints.MapGet("/health", () => "Healthy");
                    });
                });
            });

            return host;
        }

        /// <summary>
        /// Builds the game service when the startup coordinator is built, so that a game session that
        /// begins before the desktop's first call is already in its state.
        /// </summary>
        private sealed class GameStateBootstrapper : IStartupParticipant
        {
            /// <summary>
            /// The parameter is unused in the body on purpose: resolving this participant makes the
            /// container build the GameGrpcService singleton, so dropping the parameter would stop
            /// that early build.
            /// </summary>
            public GameStateBootstrapper(GameGrpcService game) { }

            public string Name => "Game State";
            public StartupStages Stage => StartupStages.Messaging;
            public int Priority => 10;

            /// <summary>
            /// Start and stop do nothing, because the work is done by construction alone.
            /// </summary>
            public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
            public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
        }
    }
}
