using Google.Protobuf.WellKnownTypes;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.Tests.Sync;

// A11: a finalized match and its files go up through the outbox to the cloud API stand-in (free plan).
[Collection(AgentHost.Collection)]
public class SyncTests
{
    [Fact]
    public async Task Sync_now_uploads_a_finalized_match_and_the_file_the_server_waits_for()
    {
        const string uid = "uid-sync";
        // Parts of 1 KiB: the 3000-byte video goes up in three parts.
        await using var api = await CloudStandIn.StartAsync("--StandIn:PartSizeBytes=1024");
        await using var agent = await AgentHost.StartAsync(api.AgentArgs);
        var user = await CloudStandIn.SignInAsync(agent, uid);
        var match = await CloudStandIn.SeedMatchAsync(agent, user);
        var sync = agent.Client<SyncService.SyncServiceClient>();
        var matchDir = api.PathOf("users", uid, "matches", match.ToString("D"));

        Assert.True((await sync.TriggerSyncNowAsync(new Empty())).Success);
        await SignInTests.Eventually(() => Task.FromResult(File.Exists(Path.Combine(matchDir, "match.json"))), x => x);
        // The free plan keeps no library copies: video and manifest wait on the quota; the mic never leaves the PC.
        var status = await SignInTests.Eventually(() => sync.GetSyncStatusAsync(new Empty()).ResponseAsync, s => s.PendingUploads == 2);
        Assert.True(status.IsOnline);
        Assert.Equal(2, status.PendingUploads);
        Assert.Empty(status.LastSyncAtUtc);

        // A share waits for the video: it goes up and is recorded.
        await agent.Client<MatchShareService.MatchShareServiceClient>().ShareMatchAsync(new ShareMatchRequest { MatchGuid = match.ToString() });
        var raw = Path.Combine(matchDir, "files", "raw.json");
        await SignInTests.Eventually(() => Task.FromResult(File.Exists(raw)), x => x);
        Assert.Equal(3000, new FileInfo(api.PathOf("users", uid, "blobs", match.ToString("D"), "raw")).Length);
        status = await SignInTests.Eventually(() => sync.GetSyncStatusAsync(new Empty()).ResponseAsync, s => s.LastSyncAtUtc != "");
        Assert.Equal(1, status.PendingUploads);
        Assert.NotEmpty(status.LastSyncAtUtc);
    }
}
