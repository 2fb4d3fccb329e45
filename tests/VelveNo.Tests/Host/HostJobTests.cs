/*
 * Tests the agent's gRPC jobs (status, entitlements, UI event streaming, game state and lifecycle
 * shutdown) and its flow and diagnostic logging, mostly against a started agent host. Services
 * come from the host's container, and clients carry the session token. Events are injected by
 * publishing on the program's own event bus, and streamed replies are read one at a time through
 * Next with a timeout. The projector, hub and shutdown tests build those pieces directly with null
 * loggers, using a DispatchProxy orchestrator to control how many recordings appear active. Two
 * sinks capture logs: a provider added to a running host, and an EventSource listener that also
 * sees startup messages.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Reflection;
using System.Text.Json;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VelveNo.Policies;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Application;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Host.Ipc.Services;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Diagnostics;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Eventing;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using RecordingStatus = VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports.RecordingStatus;

namespace VelveNo.Tests.Host;

/// <summary>The agent's status, entitlements, UI events, lifecycle and flow-log jobs, through the started program.</summary>
[Collection(AgentHost.Collection)]
public sealed class HostJobTests
{
    /// <summary>
    /// Game name "cod25-cod" and process id 4242. Later tests check that these reach the game state
    /// and the flow log.
    /// </summary>
    private static GameSessionStarted GameStarted(Guid session) => new(session, "cod25-cod", 4242, 0, DateTimeOffset.UtcNow);

    /// <summary>
    /// Returns the next streamed message, failing the test if the stream ends or nothing arrives
    /// within ten seconds.
    /// </summary>
    private static async Task<T> Next<T>(IAsyncStreamReader<T> stream)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        Assert.True(await stream.MoveNext(timeout.Token));
        return stream.Current;
    }

    [Fact]
    public async Task Status_FollowsTheGatesAndDatabase_AndAVersionBelowTheMinimumClosesTheUpdateGate()
    {
        await using var agent = await AgentHost.StartAsync();
        var status = agent.Client<StatusService.StatusServiceClient>();
        using var stream = status.StreamStatus(new Empty());
        // The first message shows the state right after start: database ready, update allowed,
        // nobody signed in, so core is off.
        var first = await Next(stream.ResponseStream);
        Assert.Equal((DbState.Ready, true, false, false), (first.DbState, first.UpdateOk, first.AuthOk, first.CoreEnabled));

        // The test opens the gate's inputs itself, through the program's own gate.
        var gate = agent.Get<IAgentGate>();
        // Core turns on only once both sign-in and entitlements are set. Each change pushes a new
        // status message.
        gate.SetAuthStatus(true, "user-1", "token");
        gate.SetEntitlementsStatus(true);
        Assert.True((await Next(stream.ResponseStream)).CoreEnabled);

        // Reporting version 1.0.0 against a required 1.2.0 closes the update gate. That turns core
        // off while auth stays on.
        await status.UpdateVersionStatusAsync(new VersionStatusUpdate { IsLatest = false, CurrentVersion = "1.0.0", RequiredVersion = "1.2.0" });
        var closed = await Next(stream.ResponseStream);
        Assert.Equal((false, false, true, "1.2.0"), (closed.CoreEnabled, closed.UpdateOk, closed.AuthOk, closed.RequiredVersion));
        // The unary GetStatus reads the same state as the stream.
        Assert.False((await status.GetStatusAsync(new Empty())).UpdateOk);

        // A database failure pushes a status carrying the failed state and the detail text as
        // given.
        agent.Get<IDatabaseGate>().SetFailed(DbFailureCategory.SchemaFromFuture, "applied migrations unknown to this build");
        var failed = await Next(stream.ResponseStream);
        Assert.Equal((DbState.FailedSchemaFromFuture, "applied migrations unknown to this build"), (failed.DbState, failed.DbDetail));
    }

    /// <summary>The refused envelope and the free info are in Sync/SettingsAndEntitlementsTests; this is the branch before it.</summary>
    [Fact]
    public async Task Entitlements_AreBoundOnlyToASignedInUser_AndStatusThenReportsTheFreeBaseline()
    {
        await using var agent = await AgentHost.StartAsync();
        var client = agent.Client<EntitlementsService.EntitlementsServiceClient>();

        // No user is signed in on this agent, so the update is refused whatever the token holds.
        var ack = await client.UpdateEntitlementsAsync(new UpdateEntitlementsRequest { UserId = "user-1", Jws = "a.b.c" });
        var info = await client.GetEntitlementsInfoAsync(new GetEntitlementsInfoRequest { UserId = "user-1" });

        Assert.Equal((false, "no authenticated user", false), (ack.Success, ack.Reason, info.HasEntitlements));
        // With nothing bound, the provider keeps the free plan's caps.
        Assert.Equal(EntitlementCaps.ForPlan("free"), agent.Get<IEntitlementsProvider>().Current);
        var status = await agent.Client<StatusService.StatusServiceClient>().GetStatusAsync(new Empty());
        // Status then reports entitlements as not ok, with the baseline as their source.
        Assert.Equal((false, EntitlementsSource.Baseline), (status.EntitlementsOk, status.EntitlementsSource));
    }

    [Fact]
    public async Task UiEvents_GameMatchAndRecordingEventsReachTheStream_AndTheSnapshotShowsTheActiveMatch()
    {
        await using var agent = await AgentHost.StartAsync();
        var ui = agent.Client<UiEventsService.UiEventsServiceClient>();
        using var stream = ui.StreamGameEvents(new Empty());
        Assert.Equal(GameEventType.StreamConnected, (await Next(stream.ResponseStream)).Type);
        await Task.Delay(200); // the server joins the hub right after writing StreamConnected

        var bus = agent.Get<IEventBus>();
        var session = Guid.NewGuid();
        var match = MatchId.New();
        // Three kinds of event, published in order: session start, match start and a recording
        // failure.
        await bus.PublishAsync(GameStarted(session));
        await bus.PublishAsync(new MatchStarted(new GameSessionId(session), match, "hardpoint", "raid", 12, TimeSpan.Zero,
            DateTimeOffset.UtcNow, Guid.NewGuid()));
        await bus.PublishAsync(new RecordingFailedEvent(new GameSessionId(session), match, RecordingFailureCode.EncoderInitFailed,
            "no encoder", DateTimeOffset.UtcNow, Guid.NewGuid()));

        // The stream may carry other event types. Only the three expected kinds are collected, and
        // TryAdd keeps the first of each.
        var seen = new Dictionary<GameEventType, GameEvent>();
        while (seen.Count < 3)
        {
            var e = await Next(stream.ResponseStream);
            if (e.Type is GameEventType.GameSessionStarted or GameEventType.MatchInfoUpdated or GameEventType.AgentAlert)
                seen.TryAdd(e.Type, e);
        }
        // A session started with game name "cod25-cod" is reported with "cod-bo7" in its game
        // metadata.
        Assert.Equal((session.ToString(), "cod-bo7"),
            (seen[GameEventType.GameSessionStarted].SessionId, seen[GameEventType.GameSessionStarted].Metadata["game"]));
        Assert.Equal(match.ToString(), seen[GameEventType.MatchInfoUpdated].Metadata["matchId"]);
        // The failure code is sent as the enum member's name.
        Assert.Equal("EncoderInitFailed", seen[GameEventType.AgentAlert].Metadata["errorCode"]);

        // The match session orchestrator marks the match started on the program's match state when its recording begins.
        agent.Get<MatchStateManager>().StartMatch(match, new GameSessionId(session));
        // The snapshot reads the match state set just above.
        var snapshot = await ui.GetActiveMatchSnapshotAsync(new GetSnapshotRequest());
        Assert.Equal((session.ToString(), match.ToString(), "cod-bo7", ActiveMatchSnapshot.Types.State.InMatch),
            (snapshot.SessionId, snapshot.MatchId, snapshot.Game, snapshot.State));
    }

    [Fact]
    public async Task Projectors_KeepTheRosterReadForTheLobbyAcrossSessionIdForms_ThrottleRepeats_AndReplayItInTheLobby()
    {
        // No host here: the projectors subscribe to this bus and write into this hub.
        var bus = new InProcessEventBus(NullLogger<InProcessEventBus>.Instance);
        var hub = new UiEventHub(NullLogger<UiEventHub>.Instance);
        using var projectors = new EventProjectors(bus, hub, null!, NullLogger<EventProjectors>.Instance); // no map or mode: no names to look up
        // Subscribing before publishing means every projected event lands in this reader.
        var (reader, _) = hub.Subscribe();
        var session = Guid.NewGuid();
        // The session id is passed in "N" form, 32 hex digits without dashes, while the events are
        // expected to carry the dashed form.
        SemanticEventDetected Read(string type, string category, Dictionary<string, string> data) => SemanticEventDetected.FromEvaluationResult(
            session.ToString("N"), type, type, category, 0.9f, data, "p1", DateTimeOffset.UtcNow, 0);

        // Only this read carries the bot count.
        await bus.PublishAsync(Read("private_lobby_roster_read", "lobby", new() { ["lobby_bots"] = "3", ["lobby_humans"] = "2" }));
        // The same lobby read twice in a row.
        for (var i = 0; i < 2; i++)
            await bus.PublishAsync(Read("lobby_detected", "navigation", new() { ["lobby_type"] = "Private Match" }));
        // The phase change into InLobby.
        await bus.PublishAsync(new MatchPhaseChangedEvent(new GameSessionId(session), GamePhase.MatchEnding, GamePhase.InLobby, DateTimeOffset.UtcNow, 2));

        var events = new List<GameEvent>();
        while (reader.TryRead(out var e)) events.Add(e);
        // Four publishes yield two UI events, so the repeated lobby read is not sent twice. Each
        // event carries the lobby state and the bot count 3 from the earlier roster read.
        Assert.Equal(2, events.Count);
        Assert.All(events, e => Assert.Equal((session.ToString(), "in_lobby", "private_match", "3"),
            (e.SessionId, e.Metadata["state"], e.Metadata["lobby"], e.Metadata["lobbyBots"])));
    }

    [Fact]
    public async Task UiEventHub_KeepsTheNewest512ForASlowSubscriber_AndStopsFeedingOneThatLeft()
    {
        var hub = new UiEventHub(NullLogger<UiEventHub>.Instance);
        var (slow, _) = hub.Subscribe();
        // This second subscriber leaves before anything is sent.
        var (gone, leave) = hub.Subscribe();
        leave();

        // 600 events go into a reader nobody drains, so the 88 oldest (600 − 512) are dropped.
        for (var i = 0; i < 600; i++) await hub.EnqueueAsync(new GameEvent { TsUnixMs = i });

        var kept = new List<long>();
        while (slow.TryRead(out var e)) kept.Add(e.TsUnixMs);
        // The kept events are timestamps 88 through 599, in order.
        Assert.Equal(Enumerable.Range(88, 512).Select(i => (long)i), kept);
        // Leaving completed that subscriber's reader.
        Assert.True(gone.Completion.IsCompleted);
    }

    [Fact]
    public async Task GameService_ReportsASessionThatBeganBeforeItsFirstCall()
    {
        await using var agent = await AgentHost.StartAsync();
        // Published before any GameService call. The later state query must still see it.
        await agent.Get<IEventBus>().PublishAsync(GameStarted(Guid.NewGuid()));

        var state = await agent.Client<GameService.GameServiceClient>().GetGameStateAsync(new Empty());

        // A newly started session is reported in the InMenus phase.
        Assert.Equal(("cod25-cod", GameId.CallOfDuty, GamePhase.InMenus), (state.GameName, state.GameId, state.GamePhase));
    }

    [Fact]
    public async Task Lifecycle_ShutdownStopsTheAgent_AndItsStopStopsTheRecordings()
    {
        var log = new LogCapture();
        var agent = await AgentHost.StartAsync();
        await using (agent)
        {
            // The provider is added after start. The shutdown message it checks is written while
            // the host stops.
            agent.Get<ILoggerFactory>().AddProvider(log);
            var client = agent.Client<LifecycleService.LifecycleServiceClient>();
            // A reason of only whitespace is rejected as an invalid argument.
            var refused = await Assert.ThrowsAsync<RpcException>(() => client.ShutdownAsync(new ShutdownRequest { Reason = " " }).ResponseAsync);
            Assert.Equal(StatusCode.InvalidArgument, refused.StatusCode);

            // An accepted shutdown reports zero active recordings and requests that the host stop.
            Assert.Equal(0, (await client.ShutdownAsync(new ShutdownRequest { Reason = "desktop quit" })).ActiveRecordings);
            Assert.True(agent.Get<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        }
        // Checked after disposal, once the stop has run.
        Assert.Contains(log.Lines, l => l.StartsWith("Shutdown: stopped and finalized 0 active recording(s)"));
    }

    [Fact]
    public async Task Shutdown_CountsTheActiveRecordings_StopsEvenWhenCountingFails_AndTheHostStopStopsThemAll()
    {
        var one = Recordings.Create(active: 1);
        var broken = Recordings.Create(active: -1);
        // Two cases: an orchestrator with one active recording, and one whose every call fails,
        // for which the reply reports 0.
        foreach (var (recordings, expected) in new[] { (one, 1), (broken, 0) })
        {
            var lifetime = new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance);
            var reply = await new LifecycleGrpcService(lifetime, recordings, NullLogger<LifecycleGrpcService>.Instance)
                .Shutdown(new ShutdownRequest { Reason = new string('r', 100) }, null!);
            // The stop is requested even when counting the recordings fails.
            Assert.Equal((expected, true), (reply.ActiveRecordings, lifetime.ApplicationStopping.IsCancellationRequested));
            await new RecordingShutdownService(recordings, NullLogger<RecordingShutdownService>.Instance).StopAsync(default);
        }
        // Only the working orchestrator logs a stop, exactly once, with reason Shutdown. So the
        // Shutdown RPC itself did not stop recordings, and the failing orchestrator returned
        // before logging its call.
        Assert.Equal([StopReason.Shutdown], ((Recordings)(object)one).Stops);
    }

    /// <summary>An orchestrator with a given number of active recordings (a negative number: every call fails).</summary>
    public class Recordings : DispatchProxy
    {
        /// <summary>
        /// Number of active recordings. A negative value switches every call to failure.
        /// </summary>
        public int Active;
        public List<StopReason> Stops = [];

        public static IRecordingOrchestrator Create(int active)
        {
            // DispatchProxy.Create makes an IRecordingOrchestrator whose calls all go to Invoke.
            // Casting back reaches the proxy's own fields.
            var proxy = DispatchProxy.Create<IRecordingOrchestrator, Recordings>();
            ((Recordings)(object)proxy).Active = active;
            return proxy;
        }

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // In failing mode every call returns a faulted task, typed as the list for
            // ListActiveAsync and as Task<int> for every other method.
            if (Active < 0) return method!.Name == "ListActiveAsync"
                ? Task.FromException<IReadOnlyList<RecordingStatus>>(new IOException("store unavailable"))
                : Task.FromException<int>(new IOException("store unavailable"));
            // Records the reason argument of each StopAllAsync call.
            if (method!.Name == "StopAllAsync") Stops.Add((StopReason)args![0]!);
            // ListActiveAsync returns an array of length Active with default entries, so only its
            // count matters. Every other method returns Active as an int.
            return method.Name == "ListActiveAsync"
                ? Task.FromResult<IReadOnlyList<RecordingStatus>>(new RecordingStatus[Active])
                : Task.FromResult(Active);
        }
    }

    [Fact]
    public async Task FlowEventLogger_WritesBusEventsAsStructuredLines()
    {
        await using var agent = await AgentHost.StartAsync();
        var log = new LogCapture();
        // Added after start, so it sees only lines logged from here on.
        agent.Get<ILoggerFactory>().AddProvider(log);
        var session = Guid.NewGuid();

        await agent.Get<IEventBus>().PublishAsync(GameStarted(session));

        // Each line is a fixed marker and the event type name, followed by the event as JSON.
        const string prefix = "[FLOW_EVENT] GameSessionStarted: ";
        var line = Assert.Single(log.Lines, l => l.StartsWith(prefix));
        using var json = JsonDocument.Parse(line[prefix.Length..]);
        // Property names are camel-cased, and the values match what GameStarted published.
        Assert.Equal((session, 4242), (json.RootElement.GetProperty("sessionId").GetGuid(), json.RootElement.GetProperty("processId").GetInt32()));
    }

    [Fact]
    public async Task MachineIdentityReporter_ReportsTheInstallAtStart()
    {
        // Created before the agent starts, so it receives messages logged during startup.
        using var events = new LoggingEvents();
        await using var agent = await AgentHost.StartAsync();

        // The install id is read back from the store's default path and must appear in the startup
        // identity message.
        var installId = File.ReadAllText(InstallIdStore.DefaultPath);
        Assert.Contains(events.Messages, m => m.StartsWith($"[diagnostics] Machine identity: MachineIdentity {{ InstallId = {installId},"));
    }

    private sealed class LogCapture : ILoggerProvider, ILogger
    {
        /// <summary>
        /// A concurrent queue, because loggers may write from any thread.
        /// </summary>
        public readonly ConcurrentQueue<string> Lines = new();
        /// <summary>
        /// Every category gets this same instance, so all lines collect in one queue.
        /// </summary>
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter) => Lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }

    /// <summary>Reads the program's own EventSource log provider (added by the default host builder) from before the start.</summary>
    private sealed class LoggingEvents : EventListener
    {
        public readonly ConcurrentQueue<string> Messages = new();

        protected override void OnEventSourceCreated(EventSource source)
        {
            // Enables only the logging EventSource, at Informational level and above.
            if (source.Name == "Microsoft-Extensions-Logging")
                EnableEvents(source, EventLevel.Informational, (EventKeywords)4); // FormattedMessage
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // Looks up the FormattedMessage payload by name and keeps its text.
            if (e.EventName == "FormattedMessage" && e.PayloadNames!.IndexOf("FormattedMessage") is var i and >= 0)
                Messages?.Enqueue((string)e.Payload![i]!);
        }
    }
}
