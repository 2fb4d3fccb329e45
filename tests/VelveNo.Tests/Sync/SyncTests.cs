using Google.Protobuf.WellKnownTypes;
using VelveNo.WindowsApp.Core.Host.Gates;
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
        status = await SignInTests.Eventually(() => sync.GetSyncStatusAsync(new Empty()).ResponseAsync, s => s.PendingUploads == 1 && s.LastSyncAtUtc != "");
        Assert.Equal(1, status.PendingUploads);
        Assert.NotEmpty(status.LastSyncAtUtc);
    }

    [Fact]
    public async Task Queued_uploads_wait_for_their_own_account()
    {
        await using var api = await CloudStandIn.StartAsync();
        await using var agent = await AgentHost.StartAsync(api.AgentArgs);
        var auth = agent.Client<AuthService.AuthServiceClient>();
        var sync = agent.Client<SyncService.SyncServiceClient>();
        var match = await CloudStandIn.SeedMatchAsync(agent, await CloudStandIn.SignInAsync(agent, "uid-first"));
        string Stored(string uid, Guid guid) => api.PathOf("users", uid, "matches", guid.ToString("D"), "match.json");

        // Queued behind a closed gate, then the account changes: the second account's sync leaves the first's match.
        agent.Get<IEntitlementsGate>().SetEntitlementsStatus(false);
        Assert.True((await sync.TriggerSyncNowAsync(new Empty())).Success);
        await auth.UpdateAuthStatusAsync(new AuthStatusUpdate { IsAuthenticated = false });
        var second = await CloudStandIn.SeedMatchAsync(agent, await CloudStandIn.SignInAsync(agent, "uid-second"));
        await api.SyncAsync(agent, "uid-second", second);
        Assert.Equal(2, (await SignInTests.Eventually(() => sync.GetSyncStatusAsync(new Empty()).ResponseAsync, s => s.PendingUploads == 2)).PendingUploads);
        Assert.False(File.Exists(Stored("uid-second", match)) || File.Exists(Stored("uid-first", match)));

        // Back on the first account, its match goes up under it.
        await auth.UpdateAuthStatusAsync(new AuthStatusUpdate { IsAuthenticated = false });
        await CloudStandIn.SignInAsync(agent, "uid-first");
        await api.SyncAsync(agent, "uid-first", match);
        Assert.False(File.Exists(Stored("uid-second", match)));
    }
}
