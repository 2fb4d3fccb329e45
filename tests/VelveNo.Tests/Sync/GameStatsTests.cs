using Grpc.Core;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.Tests.Sync;

// A13: match stats and review from the cloud API stand-in, with the local fallback; local states and media restore.
[Collection(AgentHost.Collection)]
public class GameStatsTests
{
    [Fact]
    public async Task Stats_come_from_the_api_and_fall_back_to_local_data()
    {
        const string uid = "uid-stats";
        await using var api = await CloudStandIn.StartAsync();
        await using var agent = await AgentHost.StartAsync(api.AgentArgs);
        var user = await CloudStandIn.SignInAsync(agent, uid);
        var synced = await CloudStandIn.SeedMatchAsync(agent, user);
        await api.SyncAsync(agent, uid, synced);
        // A share has the video uploaded (the free plan's only way up), which media restore needs.
        await agent.Client<MatchShareService.MatchShareServiceClient>().ShareMatchAsync(new ShareMatchRequest { MatchGuid = synced.ToString() });
        Assert.True(await SignInTests.Eventually(() => Task.FromResult(File.Exists(api.PathOf("users", uid, "matches", synced.ToString("D"), "files", "raw.json"))), x => x));
        // This match is seeded after the sync, so it exists only in the local database.
        var local = await CloudStandIn.SeedMatchAsync(agent, user, result: "defeat", map: "harbor");
        var stats = agent.Client<GameStatsService.GameStatsServiceClient>();

        var detail = await stats.GetMatchDetailAsync(new GetMatchDetailRequest { MatchGuid = synced.ToString() });
        Assert.True(detail.IsRecordSynced);
        Assert.Equal("200-150", detail.Score);
        // The raw file counts as both uploaded and still present on disk.
        Assert.Contains(detail.Files, f => f.Role == "raw" && f.HasRemote && f.HasLocal);
        Assert.Equal("200-150", (await stats.GetMatchReviewAsync(new GetMatchDetailRequest { MatchGuid = synced.ToString() })).Header.Score);
        Assert.Empty((await stats.GetEngagementsAsync(new GetEngagementsRequest { MatchGuid = synced.ToString() })).Engagements);
        Assert.Empty((await stats.GetWeaponStatsAsync(new GetWeaponStatsRequest())).Weapons);
        // The aggregates count only the synced match: one map with one victory, one mode, and a
        // 30-day win rate of 1.
        var map = Assert.Single((await stats.GetMapStatsAsync(new GetMapStatsRequest())).Maps);
        Assert.Equal((1, 1), (map.MatchesPlayed, map.Wins));
        Assert.Equal(1, Assert.Single((await stats.GetModeStatsAsync(new GetModeStatsRequest())).Modes).MatchesPlayed);
        Assert.Equal(1, Assert.Single((await stats.GetTrendsAsync(new GetTrendsRequest { Days = 30 })).TrendData).WinRate);

        // Not on the server: the detail answers from the local database.
        var fallback = await stats.GetMatchDetailAsync(new GetMatchDetailRequest { MatchGuid = local.ToString() });
        // The local match answers with its seeded defeat and 200-150 score and is marked local
        // only. Analysis refuses it with not_synced.
        Assert.Equal((true, "defeat", "200-150"), (fallback.IsLocalOnly, fallback.Result, fallback.Score));
        Assert.Equal("defeat", (await stats.GetMatchReviewAsync(new GetMatchDetailRequest { MatchGuid = local.ToString() })).Header.Result);
        Assert.Equal("not_synced", (await stats.TriggerMatchAnalysisAsync(new TriggerMatchAnalysisRequest { MatchGuid = local.ToString() })).ErrorCode);
        var list = await stats.ListLocalMatchesAsync(new ListLocalMatchesRequest { Limit = 10 });
        // Two matches exist locally, and one of them is unsynced.
        Assert.Equal((2, 1), (list.LocalTotal, list.UnsyncedTotal));
        var states = await stats.GetLocalRecordingStatesAsync(new GetLocalRecordingStatesRequest { MatchGuids = { synced.ToString(), Guid.NewGuid().ToString() } });
        // Ordering puts the synced guid first, so its state reads present and the random guid's
        // reads unknown.
        Assert.Equal(["present", "unknown"], states.States.OrderBy(s => s.Key != synced.ToString()).Select(s => s.Value));

        // The free plan has no analyses left.
        var analysis = await stats.TriggerMatchAnalysisAsync(new TriggerMatchAnalysisRequest { MatchGuid = synced.ToString() });
        Assert.False(analysis.Success);
        Assert.Equal("quota_exceeded", analysis.ErrorCode);

        // The deleted local video comes back from its cloud copy.
        var raw = detail.Files.Single(f => f.Role == "raw").LocalPath;
        // The bytes are kept so the restored file can be compared exactly.
        var bytes = await File.ReadAllBytesAsync(raw);
        File.Delete(raw);
        Assert.Equal("missing", (await stats.GetLocalRecordingStatesAsync(new GetLocalRecordingStatesRequest { MatchGuids = { synced.ToString() } })).States[synced.ToString()]);
        using var restore = stats.RestoreMatchMedia(new RestoreMatchMediaRequest { MatchGuid = synced.ToString() });
        // The test reads the whole progress stream and judges the restore by its final message,
        // which should report one restored file.
        var last = (await restore.ResponseStream.ReadAllAsync().ToListAsync()).Last();
        Assert.True(last.Success, last.ErrorCode);
        Assert.Equal(1, last.RestoredFiles);
        Assert.Equal(bytes, await File.ReadAllBytesAsync(raw));
    }
}
