/*
 * Checks the agent's host plumbing: the session-token middleware, and the started program's HTTP/2
 * health and gRPC endpoints behind it. It also covers the in-process event bus, the startup
 * coordinator's ordering and rollback, the database migration worker, and entitlement signature
 * checking. Most pieces are built directly with null loggers and small service collections.
 * StartupCoordinator is given its participants and driven with StartAsync and StopAsync. Step
 * writes "+name" on each start and "-name" on each stop into a shared list, which is how order and
 * rollback are asserted.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Host.Ipc.Security;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Eventing;
using VelveNo.WindowsApp.Core.Shared.Security;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsService;

namespace VelveNo.Tests.Host;

[Collection(AgentHost.Collection)]
public sealed class HostTests
{
    /// <summary>
    /// An abstract base, so a subscriber to Base also receives Ping.
    /// </summary>
    private abstract record Base : DomainEvent;
    private sealed record Ping(int N) : Base;

    [Fact]
    public async Task SessionAuthMiddleware_RefusesAWrongToken_AndEverythingWhenTheLaunchGaveNone()
    {
        // The provider reads the token when it is constructed. The variable is cleared right
        // after, so later providers see none.
        Environment.SetEnvironmentVariable(SessionTokenProvider.TokenEnvVar, "s3cret");
        var tokens = new SessionTokenProvider(NullLogger<SessionTokenProvider>.Instance);
        Environment.SetEnvironmentVariable(SessionTokenProvider.TokenEnvVar, null);

        var passed = false;
        // The next delegate only records whether it was reached.
        var mw = new SessionAuthMiddleware(_ => { passed = true; return Task.CompletedTask; }, tokens,
            NullLogger<SessionAuthMiddleware>.Instance);
        var ctx = new DefaultHttpContext();
        // Differs from the token only in the case of its last letter, so a match would need a
        // case-insensitive comparison.
        ctx.Request.Headers[SessionTokenProvider.HeaderName] = "s3creT";
        await mw.Invoke(ctx);

        Assert.Equal((401, false), (ctx.Response.StatusCode, passed));
        // A provider built while no token is set accepts nothing, not even an empty value.
        Assert.False(new SessionTokenProvider(NullLogger<SessionTokenProvider>.Instance).IsValid(""));
    }

    [Fact]
    public async Task Program_ListensBehindTheSessionToken_AndReportsTheMigratedDatabase()
    {
        await using var agent = await AgentHost.StartAsync();
        using var http = new HttpClient();
        // Demands HTTP/2 exactly over plain http, the same transport the gRPC calls use.
        HttpRequestMessage Health(string? token) => new(HttpMethod.Get, $"http://127.0.0.1:{agent.Port}/health")
        {
            Version = System.Net.HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact,
            Headers = { { SessionTokenProvider.HeaderName, token } },
        };
        // Without the header the health check is refused too.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.SendAsync(Health(null))).StatusCode);
        Assert.Equal("Healthy", await (await http.SendAsync(Health(AgentHost.Token))).Content.ReadAsStringAsync());

        // A channel that sends no token header.
        using var bare = Grpc.Net.Client.GrpcChannel.ForAddress($"http://127.0.0.1:{agent.Port}");
        var refused = await Assert.ThrowsAsync<RpcException>(
            () => new StatusService.StatusServiceClient(bare).GetStatusAsync(new Empty()).ResponseAsync);
        Assert.Equal(StatusCode.Unauthenticated, refused.StatusCode);
        var reply = await agent.Client<StatusService.StatusServiceClient>().GetStatusAsync(new Empty());
        Assert.Equal(DbState.Ready, reply.DbState);
        // Core stays off because nobody has signed in.
        Assert.False(reply.CoreEnabled);
    }

    [Fact]
    public async Task EventBus_DeliversToTypeAndBaseSubscribers_PastAFailingHandler_UntilDisposed()
    {
        var bus = new InProcessEventBus(NullLogger<InProcessEventBus>.Instance);
        var seen = new List<string>();
        // This handler throws. The bus must still reach the other subscribers.
        bus.Subscribe<Ping>((_, _) => throw new InvalidOperationException("boom"));
        var sub = bus.Subscribe<Ping>((e, _) => { seen.Add($"ping{e.N}"); return Task.CompletedTask; });
        Func<Base, CancellationToken, Task> onBase = (e, _) => { seen.Add("base"); return Task.CompletedTask; };
        // Subscribed for Base. Ping derives from it, so each Ping reaches this handler as well.
        bus.Subscribe(onBase);

        await bus.PublishAsync(new Ping(1));
        sub.Dispose();
        // The Base handler is removed by its delegate reference, and the Ping handler by disposing
        // its subscription.
        bus.Unsubscribe(onBase);
        await bus.PublishAsync(new Ping(2));

        // Nothing came from Ping(2): the throwing handler is still subscribed but records nothing.
        Assert.Equal(["ping1", "base"], seen);
    }

    [Fact]
    public async Task EventSubscriptionsParticipant_SubscribesEveryRegisteredSubscriber()
    {
        var subscriber = new CountingSubscriber();
        var services = new ServiceCollection().AddLogging()
            .AddSingleton<IEventSubscriber>(subscriber)
            .AddSingleton<IStartupParticipant, EventSubscriptionsHostedService>()
            .BuildServiceProvider();

        // The participant runs inside the coordinator's start and calls Subscribe on each
        // registered subscriber.
        await new StartupCoordinator(NullLogger<StartupCoordinator>.Instance,
            services.GetServices<IStartupParticipant>()).StartAsync(default);

        Assert.Equal(1, subscriber.Calls);
    }

    [Fact]
    public async Task StartupCoordinator_StartsByStageThenPriority_StopsInReverse_AndRollsBackOnFailure()
    {
        var log = new List<string>();
        // Listed out of order, so the log shows the coordinator's own sorting.
        var participants = new[]
        {
            new Step("api", StartupStages.Api, 0, log),
            new Step("db", StartupStages.Database, 0, log),
            new Step("infra2", StartupStages.Infrastructure, 5, log),
            new Step("infra1", StartupStages.Infrastructure, 1, log),
        };
        var coordinator = new StartupCoordinator(NullLogger<StartupCoordinator>.Instance, participants);

        await coordinator.StartAsync(default);
        await coordinator.StopAsync(default);

        Assert.Equal(StartupHealth.Stopped, coordinator.Health);
        // Stages start in the order Infrastructure, Database, Api. Within Infrastructure, priority
        // 1 runs before 5, and stopping is the exact reverse.
        Assert.Equal(["+infra1", "+infra2", "+db", "+api", "-api", "-db", "-infra2", "-infra1"], log);

        log.Clear();
        var failing = new StartupCoordinator(NullLogger<StartupCoordinator>.Instance,
            [new Step("db", StartupStages.Database, 0, log), new Step("bad", StartupStages.Api, 0, log, fail: true),
             new Step("late", StartupStages.Background, 0, log)]);
        await Assert.ThrowsAsync<InvalidOperationException>(() => failing.StartAsync(default));
        Assert.Equal(StartupHealth.Failed, failing.Health);
        // "bad" logged its start and then threw, so rollback stops only db, the participant that
        // finished starting. "late" belongs to a later stage and never starts.
        Assert.Equal(["+db", "+bad", "-db"], log);
    }

    [Fact]
    public async Task DatabaseMigrationWorker_TakesAnEmptyFileToReady()
    {
        var dir = Directory.CreateTempSubdirectory("velveno-host-").FullName;
        try
        {
            var services = new ServiceCollection().AddLogging()
                .AddDbContextFactory<LocalDbContext>(
                    o => o.UseSqlite($"Data Source={Path.Combine(dir, "agent.db")};Pooling=False"), ServiceLifetime.Singleton)
                .AddSingleton<DatabaseGate>()
                .AddSingleton<IDatabaseGate>(sp => sp.GetRequiredService<DatabaseGate>())
                .AddSingleton<IHostApplicationLifetime>(sp => new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance))
                .AddSingleton<IStartupParticipant, DatabaseMigrationWorker>()
                .BuildServiceProvider();
            var gate = services.GetRequiredService<IDatabaseGate>();

            await new StartupCoordinator(NullLogger<StartupCoordinator>.Instance,
                services.GetServices<IStartupParticipant>()).StartAsync(default);

            // Starting on a file that doesn't exist yet ends with the gate Ready.
            Assert.Equal(DatabaseGateState.Ready, gate.Snapshot.State);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void ShippedEntitlementKeys_Load_ButNoEnvelopeVerifies()
    {
        using var verifier = new JwsVerifier(NullLogger<JwsVerifier>.Instance);
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        // Base64url without padding, as the compact JWS form uses.
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The header names the production key id, so the verifier picks a key it ships with.
        var head = B64(System.Text.Encoding.UTF8.GetBytes("""{"alg":"RS256","kid":"velveno-entitlements-prod-001"}"""));
        var body = B64(System.Text.Encoding.UTF8.GetBytes("""{"iss":"VelveNo","aud":"VelveNo.Agent","plan":"elite"}"""));
        // Signed with a freshly generated key, so the signature cannot verify against the key the
        // kid selects.
        var sig = rsa.SignData(System.Text.Encoding.UTF8.GetBytes(head + "." + body),
            System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);

        var (valid, payload, error) = verifier.Verify($"{head}.{body}.{B64(sig)}", TimeSpan.FromMinutes(2));

        Assert.False(valid);
        Assert.Null(payload);
        Assert.Equal("Invalid signature", error);
    }

    private sealed class CountingSubscriber : IEventSubscriber
    {
        public int Calls;
        public void Subscribe() => Calls++;
        public void Dispose() { }
    }

    private sealed class Step(string name, StartupStages stage, int priority, List<string> log, bool fail = false)
        : IStartupParticipant
    {
        public string Name => name;
        public StartupStages Stage => stage;
        public int Priority => priority;

        public Task StartAsync(CancellationToken ct)
        {
            lock (log) log.Add("+" + name);
            // The failing step throws from StartAsync itself rather than returning a faulted task.
            return fail ? throw new InvalidOperationException(name) : Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken ct)
        {
            lock (log) log.Add("-" + name);
            return Task.CompletedTask;
        }
    }
}
