/*
 * Drives the started agent's match state from outside, publishing detection events and phase
 * changes straight onto its bus. Subscriptions record the SealMatchFacts, OpenFinalizationWindow
 * and MatchEnded events the agent answers with. One test reads a lobby, starts a match, reads map,
 * mode and result, and checks the sealed facts. The other moves a match through the menus into the
 * lobby and checks that it ends and seals once.
 */
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.Tests.Detection;

[Collection(AgentHost.Collection)]
public sealed class MatchFactsTests
{
    [Fact]
    public async Task The_match_end_seals_the_facts_read_before_it_and_opens_the_finalization_window()
    {
        await using var agent = await AgentHost.StartAsync();
        var bus = agent.Get<IEventBus>();
        var matches = agent.Get<IMatchStateManager>();
        var intents = new List<DomainEventName>();
        // Both subscriptions append to one list, so the test checks their order as well as their
        // match ids.
        bus.Subscribe<SealMatchFacts>((e, _) => { intents.Add(new("seal", e.MatchId)); return Task.CompletedTask; });
        bus.Subscribe<OpenFinalizationWindow>((e, _) => { intents.Add(new("window", e.MatchId)); return Task.CompletedTask; });
        // Publishes a detection event for session s1, with the given key and value pairs as its
        // data.
        Task Read(string type, params (string Key, string Value)[] data) => bus.PublishAsync(new SemanticEventDetected
        {
            SessionId = "s1", SemanticType = type, Category = "match", Score = 0.9f, PolicyVersion = "1.0.0",
            Data = data.ToDictionary(d => d.Key, d => d.Value),
        });

        // The lobby is read before the match exists; the match takes it over at its start.
        await Read("lobby_detected", ("lobby_type", "ranked_play"), ("sr", "3450"));
        var matchId = new MatchId(Guid.NewGuid());
        // The game name is set before the match starts, so its facts carry it.
        matches.SetGameName("cod-bo6");
        matches.StartMatch(matchId, GameSessionId.New());
        await Read("map_mode_captured", ("map", "nuketown"), ("mode", "tdm"));
        await Read("match_ended", ("result", "VICTORY"));
        // A read after the end does not reach the sealed facts.
        await Read("map_mode_captured", ("map", "hacienda"), ("map_conf", "1.0"));

        // The end seals the facts first and then opens the finalization window, both for this
        // match.
        Assert.Equal([new("seal", matchId), new("window", matchId)], intents);
        var facts = matches.SealAndGetFacts(matchId, 0, 1);
        // The result was read as VICTORY and is kept as victory; the SR text 3450 becomes the
        // number 3450.
        Assert.Equal(("cod-bo6", "nuketown", "tdm", "victory", "ranked_play", 3450),
            (facts.Game, facts.MapName, facts.GameMode, facts.MatchResult, facts.LobbyType, facts.StartingSkillRating));
        // An unknown match id has no facts and returns null.
        Assert.Null(matches.SealAndGetFacts(new MatchId(Guid.NewGuid()), 0, 1));
    }

    [Fact]
    public async Task A_match_left_for_the_menus_ends_once_and_is_sealed_when_the_game_reaches_the_lobby()
    {
        await using var agent = await AgentHost.StartAsync();
        var bus = agent.Get<IEventBus>();
        var matches = agent.Get<IMatchStateManager>();
        var ended = 0;
        var intents = new List<DomainEventName>();
        bus.Subscribe<MatchEnded>((_, _) => { Interlocked.Increment(ref ended); return Task.CompletedTask; });
        bus.Subscribe<SealMatchFacts>((e, _) => { intents.Add(new("seal", e.MatchId)); return Task.CompletedTask; });
        var session = GameSessionId.New();
        var matchId = new MatchId(Guid.NewGuid());
        matches.StartMatch(matchId, session);
        Task Phase(GamePhase from, GamePhase to) => bus.PublishAsync(new MatchPhaseChangedEvent(session, from, to, DateTimeOffset.UtcNow, 1));

        // The round trip through the menus and back must not add a second end; the move to the
        // lobby seals the match once.
        await Phase(GamePhase.InMatch, GamePhase.InMenus);
        await Phase(GamePhase.InMenus, GamePhase.InMatch);
        await Phase(GamePhase.InMatch, GamePhase.InLobby);

        Assert.Equal(1, ended);
        Assert.Equal([new("seal", matchId)], intents);
    }

    /// <summary>
    /// A record compares by value, so the expected lists match on kind and match id.
    /// </summary>
    private sealed record DomainEventName(string Kind, MatchId MatchId);
}
