/*
 * Publishes six lobby reads onto the started agent's bus and counts the queued rank_observation
 * rows after each one. This shows that an SR is queued only after three equal ranked reads and is
 * not queued again after that.
 */
using Microsoft.EntityFrameworkCore;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Data;

namespace VelveNo.Tests.Detection;

[Collection(AgentHost.Collection)]
public sealed class RankObservationTests
{
    [Fact]
    public async Task A_ranked_lobby_SR_read_three_times_is_queued_once_for_upload()
    {
        await using var agent = await AgentHost.StartAsync();
        var bus = agent.Get<IEventBus>();
        SemanticEventDetected Lobby(string type, string sr) => new()
        {
            SessionId = "s1", SemanticType = "lobby_detected", Score = 0.9f,
            Data = new Dictionary<string, string> { ["lobby_type"] = type, ["sr"] = sr, ["GameId"] = "cod-bo6" },
        };

        // A quick-play lobby and an unreadable SR neither post nor break the streak of equal ranked reads;
        // once posted, the same read is throttled.
        await using var db = await agent.Get<IDbContextFactory<LocalDbContext>>().CreateDbContextAsync();
        var queued = new List<int>();
        // The first 3450 starts the streak, and quick_play and the unreadable 34S0 are skipped.
        // The second 3450 is not enough, the third queues a row and the fourth is throttled,
        // giving 0, 0, 0, 0, 1, 1.
        foreach (var e in new[] { Lobby("ranked_play", "3450"), Lobby("quick_play", "1200"), Lobby("ranked_play", "34S0"),
                     Lobby("ranked_play", "3450"), Lobby("ranked_play", "3450"), Lobby("ranked_play", "3450") })
        {
            await bus.PublishAsync(e);
            // CountAsync queries the store each time, so each entry is the count right after that
            // publish.
            queued.Add(await db.SyncQueue.CountAsync(o => o.Type == "rank_observation"));
        }

        Assert.Equal([0, 0, 0, 0, 1, 1], queued);
        var row = await db.SyncQueue.SingleAsync(o => o.Type == "rank_observation");
        Assert.Contains("3450", row.Payload);
        Assert.Contains("cod-bo6", row.Payload);
    }
}
