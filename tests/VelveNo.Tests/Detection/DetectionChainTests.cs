/*
 * Runs the detection chain in process, without the agent. It uses a real in-process bus, a
 * coordinator holding the phase per session, a phase service loaded with the shipped transition
 * tables, and an evaluator with the shipped policies and catalogs on a test-driven clock.
 * ReadAsync is the only way frames enter: it advances the clock, stamps the frame with the
 * coordinator's current phase and returns the last event the frame published. The tests then check
 * that event and the phase it moved the session to, including the timed moves when no text is
 * read.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Eventing;

namespace VelveNo.Tests.Detection;

/// <summary>
/// A10's detection half: OCR text per region → PolicyEventEvaluator → SemanticEventDetected on the bus →
/// PhaseTransitionService (tables loaded by PhaseTransitionInitializer) → SessionDetectionCoordinator's phase.
/// </summary>
public class DetectionChainTests
{
    private readonly InProcessEventBus _bus = new(NullLogger<InProcessEventBus>.Instance);
    /// <summary>
    /// Filled by the bus subscription set up in the constructor; ReadAsync compares its length
    /// before and after each frame.
    /// </summary>
    private readonly List<SemanticEventDetected> _events = [];
    private readonly StepClock _clock = new();
    private readonly SessionDetectionCoordinator _coordinator;
    private readonly PolicyEventEvaluator _evaluator;
    private readonly GameSessionId _session = GameSessionId.New();
    /// <summary>
    /// Numbers frames from 1 upward within one test.
    /// </summary>
    private long _frame;

    public DetectionChainTests()
    {
        _bus.Subscribe<SemanticEventDetected>((e, _) => { _events.Add(e); return Task.CompletedTask; });
        // An empty container gives the coordinator default options through IOptionsMonitor.
        var options = new ServiceCollection().AddOptions().BuildServiceProvider()
            .GetRequiredService<IOptionsMonitor<SessionDetectionCoordinatorOptions>>();
        _coordinator = new SessionDetectionCoordinator(NullLogger<SessionDetectionCoordinator>.Instance, _bus, options);
        var phases = new PhaseTransitionService(NullLogger<PhaseTransitionService>.Instance, _bus, _coordinator);
        // Blocks on StartAsync because a constructor cannot await; the tables must be loaded
        // before the first frame reaches the phase service.
        new PhaseTransitionInitializer(phases, DetectionRig.Transitions(), NullLogger<PhaseTransitionInitializer>.Instance)
            .StartAsync(default).GetAwaiter().GetResult();
        // The evaluator reads time from the StepClock, so its cooldowns follow the simulated clock
        // rather than wall time.
        _evaluator = new PolicyEventEvaluator(
            NullLogger<PolicyEventEvaluator>.Instance, _bus, DetectionRig.Policies(), new TriggerCooldownTracker(),
            new EventTtlCache(), new CatalogIntegration(NullLogger<CatalogIntegration>.Instance, DetectionRig.Catalogs()),
            Options.Create(new DetectionPolicyOptions()), _clock);
    }

    private async Task<SemanticEventDetected?> ReadAsync(params (string Region, string Text)[] ocr)
    {
        // Each frame moves the clock 15 s, so four empty frames make 60 s and one frame after a
        // result makes 15 s, the spans the timeout test relies on.
        _clock.UtcNow = _clock.UtcNow.AddSeconds(15);
        var before = _events.Count;
        // The phase is sent as lower-cased enum text, so InLobby becomes "inlobby", and this is
        // what keeps a trigger to its phases; every OCR result gets confidence 0.9.
        await _evaluator.ProcessFrameAsync(_session.ToString(), new DetectionFrame
        {
            FrameNumber = ++_frame,
            Timestamp = _clock.UtcNow,
            Phase = _coordinator.GetCurrentPhase(_session).ToString().ToLowerInvariant(),
            OcrResults = ocr.Select(o => new OcrResult(o.Region, o.Text, 0.9f)).ToList(),
        });
        // Only events published before ProcessFrameAsync returns are counted. If one frame
        // publishes several, only the last is returned; null means the frame matched nothing.
        return _events.Count > before ? _events[^1] : null;
    }

    [Fact]
    public async Task Ocr_text_finds_the_lobby_the_match_start_with_map_and_mode_and_the_match_end_with_its_result()
    {
        DetectionRig.EnglishUi();
        // Loads and compiles the policy for this game id; the test stops if it cannot.
        Assert.True(await _evaluator.InitializeAsync("cod-bo6"));

        var lobby = await ReadAsync(("lobby_header", "RANKED PLAY"), ("lobby_sr", "SR 3450"));
        Assert.Equal(("lobby_detected", "ranked_play", "3450", "cod-bo6"),
            (lobby!.SemanticType, lobby.Data["lobby_type"], lobby.Data["sr"], lobby.Data["GameId"]));
        // The event alone moves the phase, because the phase service reacts to it on the bus.
        Assert.Equal(GamePhase.InLobby, _coordinator.GetCurrentPhase(_session));

        Assert.Equal("match_about_to_begin", (await ReadAsync(("lobby_status", "MATCH STARTING")))!.SemanticType);
        Assert.Equal(GamePhase.MatchStarting, _coordinator.GetCurrentPhase(_session));

        // OCR misreads resolve through the catalog to stable ids.
        var start = await ReadAsync(("loading_map_name", "NUKETOWM"), ("loading_mode_name", "TEAM DEATHMATCH"));
        Assert.Equal(("map_mode_captured", "nuketown", "tdm"), (start!.SemanticType, start.Data["map"], start.Data["mode"]));
        Assert.Equal(GamePhase.InMatch, _coordinator.GetCurrentPhase(_session));

        var end = await ReadAsync(("result_banner", "VICTORY"));
        Assert.Equal(("match_ended", "victory"), (end!.SemanticType, end.Data["result"]));
        Assert.Equal(GamePhase.MatchEnding, _coordinator.GetCurrentPhase(_session));

        // Any lobby header, here a different lobby type, takes the session from MatchEnding back
        // to InLobby.
        Assert.Equal("lobby_detected", (await ReadAsync(("lobby_header", "QUICK PLAY")))!.SemanticType);
        Assert.Equal(GamePhase.InLobby, _coordinator.GetCurrentPhase(_session));
    }

    [Fact]
    public async Task A_missed_map_or_lobby_screen_times_out_into_the_next_phase_and_the_next_match_start_is_detected()
    {
        DetectionRig.EnglishUi();
        Assert.True(await _evaluator.InitializeAsync("cod-bo7"));
        // Polls for up to 5 s, since a timed phase move need not have landed when the frame's call
        // returns.
        async Task PhaseAsync(GamePhase phase) => Assert.Equal(phase,
            await Sync.SignInTests.Eventually(() => Task.FromResult(_coordinator.GetCurrentPhase(_session)), p => p == phase, seconds: 5));

        Assert.Equal("match_about_to_begin", (await ReadAsync(("lobby_status", "MATCH STARTING")))!.SemanticType);
        // No readable map or mode for 60 s: the match is taken as started without them.
        for (var i = 0; i < 4; i++) await ReadAsync();
        await PhaseAsync(GamePhase.InMatch);
        Assert.Equal("match_ended", (await ReadAsync(("result_banner", "VICTORY")))!.SemanticType);
        // No readable lobby for 15 s after the result: back in the lobby, where the next match start is read.
        await ReadAsync(("lobby_header", "SETTINGS"));
        await PhaseAsync(GamePhase.InLobby);
        Assert.Equal("match_about_to_begin", (await ReadAsync(("lobby_status", "MATCH STARTING")))!.SemanticType);
    }

    [Fact]
    public async Task Text_that_matches_nothing_emits_nothing_and_an_event_out_of_its_phase_moves_no_phase()
    {
        DetectionRig.EnglishUi();
        Assert.True(await _evaluator.InitializeAsync("cod-bo6"));

        // Text that no trigger matches publishes nothing, and the session stays in its starting
        // phase.
        Assert.Null(await ReadAsync(("lobby_header", "SETTINGS"), ("lobby_status", "PRESS START")));
        // A result banner while in the lobby: match_ended only fires in a match.
        Assert.Null(await ReadAsync(("result_banner", "VICTORY")));
        // Map and mode text that the catalog does not hold is not a match start.
        Assert.Equal("match_about_to_begin", (await ReadAsync(("lobby_status", "MATCH STARTING")))!.SemanticType);
        // The loading texts are outside the catalog, so no map_mode_captured fires and the phase
        // holds at MatchStarting.
        Assert.Null(await ReadAsync(("loading_map_name", "LOADING"), ("loading_mode_name", "PLEASE WAIT")));
        Assert.Equal(GamePhase.MatchStarting, _coordinator.GetCurrentPhase(_session));
    }
}
