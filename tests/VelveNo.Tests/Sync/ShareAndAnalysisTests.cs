/*
 * Drives match sharing and analysis through an agent wired to a CloudStandIn API on the free plan.
 * Each fact starts both, signs a uid in through CloudStandIn and seeds matches; sharing needs the
 * match synced first by SyncAsync. The theory calls the static ModerationRefusalCode directly,
 * with no host.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using VelveNo.WindowsApp.Core.Features.MatchShare.Application;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.Tests.Sync;

// A14 and A16 through the agent against the cloud API stand-in (free plan).
[Collection(AgentHost.Collection)]
public class ShareAndAnalysisTests
{
    /// <summary>
    /// Sharing is refused until the match is synced, then creates a share once, reports it, and can
    /// be revoked twice.
    /// </summary>
    [Fact]
    public async Task A_synced_match_is_shared_read_and_unshared()
    {
        const string uid = "uid-share";
        await using var api = await CloudStandIn.StartAsync();
        await using var agent = await AgentHost.StartAsync(api.AgentArgs);
        // Seeds a match for the user id returned by the sign-in.
        var match = await CloudStandIn.SeedMatchAsync(agent, await CloudStandIn.SignInAsync(agent, uid));
        var shares = agent.Client<MatchShareService.MatchShareServiceClient>();

        // Not on the server yet.
        var missing = await Assert.ThrowsAsync<RpcException>(() => shares.ShareMatchAsync(new ShareMatchRequest { MatchGuid = match.ToString() }).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, missing.StatusCode);

        // Uploads the match to the API so the share can find it on the server.
        await api.SyncAsync(agent, uid, match);
        var shared = await shares.ShareMatchAsync(new ShareMatchRequest { MatchGuid = match.ToString() });
        Assert.True(shared.NewlyCreated);
        // A new share reports that its source video still has to be uploaded.
        Assert.True(shared.SourceUploadRequired);
        // The share URL ends with the token.
        Assert.EndsWith(shared.ShareToken, shared.ShareUrl);
        // Sharing again reuses the existing share instead of creating a new one.
        Assert.False((await shares.ShareMatchAsync(new ShareMatchRequest { MatchGuid = match.ToString() })).NewlyCreated);
        var info = await shares.GetShareInfoAsync(new GetShareInfoRequest { MatchGuid = match.ToString() });
        Assert.Equal((true, shared.ShareToken), (info.IsShared, info.ShareToken));

        // Revoking twice is fine: the second finds nothing to revoke.
        Assert.True((await shares.UnshareMatchAsync(new UnshareMatchRequest { MatchGuid = match.ToString() })).Success);
        Assert.True((await shares.UnshareMatchAsync(new UnshareMatchRequest { MatchGuid = match.ToString() })).Success);
        Assert.False((await shares.GetShareInfoAsync(new GetShareInfoRequest { MatchGuid = match.ToString() })).IsShared);
    }

    /// <summary>
    /// The code after "share-" in the problem's type or title is the refusal code; a problem
    /// without that prefix, or an empty string, gives null.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"x/share-sharing_suspended"}""", "sharing_suspended")]
    [InlineData("""{"title":"share-share_rate_limited"}""", "share_rate_limited")]
    [InlineData("""{"title":"Analysis required"}""", null)]
    [InlineData("", null)]
    public void A_share_conflict_names_its_moderation_refusal(string problem, string? code) =>
        Assert.Equal(code, MatchShareApplicationService.ModerationRefusalCode(problem));

    /// <summary>
    /// On the free plan the batch request gives each item its own outcome and accepts none; a batch
    /// that is too large is refused whole.
    /// </summary>
    [Fact]
    public async Task Analysis_batch_and_quota_answer_for_the_free_plan()
    {
        const string uid = "uid-analysis";
        await using var api = await CloudStandIn.StartAsync();
        await using var agent = await AgentHost.StartAsync(api.AgentArgs);
        var user = await CloudStandIn.SignInAsync(agent, uid);
        var synced = await CloudStandIn.SeedMatchAsync(agent, user);
        await api.SyncAsync(agent, uid, synced);
        var gone = await CloudStandIn.SeedMatchAsync(agent, user);
        // Removes the recording's files so the match's video is gone; the folder name is the Guid
        // in "N" format.
        foreach (var file in Directory.GetFiles(Path.Combine(AgentHost.Root, "recordings", gone.ToString("N")))) File.Delete(file);
        var analysis = agent.Client<AnalysisService.AnalysisServiceClient>();

        var quota = await analysis.GetQuotaAsync(new Empty());
        // The free tier has a limit of 0, no subscription and no reset time.
        Assert.Equal(("free", 0, false, ""), (quota.Tier, quota.LimitThisPeriod, quota.HasActiveSubscription, quota.PeriodResetsAtUtc));
        Assert.Equal(0, (await analysis.GetQueueAsync(new Empty())).TotalQueued);

        // In request order: the server refuses the synced match (no analyses left); the others never reach it.
        var batch = await analysis.EnqueueBatchAsync(new AnalysisBatchRequest
        {
            Items = { new AnalysisBatchItem { MatchGuid = synced.ToString() }, new AnalysisBatchItem { MatchGuid = gone.ToString() }, new AnalysisBatchItem { MatchGuid = "not-a-guid" } }
        });
        // Outcomes come back in request order: the synced match reaches the server, the match with
        // deleted files is ineligible as gone, and the unparsable Guid as not synced.
        Assert.Equal(["failed/RequestRejected", "ineligible/RecordingGone", "ineligible/MatchNotSynced"], batch.Items.Select(i => $"{i.Status}/{i.Outcome}"));
        Assert.Equal(0, batch.AcceptedCount);
        Assert.Contains("none remain", batch.Items[0].Detail);

        var tooMany = new AnalysisBatchRequest();
        // 26 items is over the batch cap, so the call fails with InvalidArgument.
        tooMany.Items.AddRange(Enumerable.Range(0, 26).Select(_ => new AnalysisBatchItem { MatchGuid = Guid.NewGuid().ToString() }));
        Assert.Equal(StatusCode.InvalidArgument, (await Assert.ThrowsAsync<RpcException>(() => analysis.EnqueueBatchAsync(tooMany).ResponseAsync)).StatusCode);
    }
}
