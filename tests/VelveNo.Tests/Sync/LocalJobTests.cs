/*
 * Exercises the started agent end to end for one signed-in user. SignInAsync opens the auth gate
 * and writes the local user row, SeedAsync puts matches, files and summaries straight into the
 * local database, and DeleteAfterSyncAsync turns a setting on over gRPC. Each test then calls the
 * agent's gRPC clients or services and checks their answers against the seeded rows. Every test
 * starts its own AgentHost and disposes it at the end. Match rows need the user id that
 * SignInAsync returns, so seeding comes after signing in.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.Tests.Sync;

// A5, A12, A15, A17, A18 through the started agent: local settings, matches, dashboard, clips and storage.
[Collection(AgentHost.Collection)]
public class LocalJobTests
{
    /// <summary>
    /// The one account every helper acts for: the gate is opened for it and the "user-id" metadata
    /// names it.
    /// </summary>
    private const string User = "uid-local";

    /// <summary>Signs the user in on the gate (the test's own call) and stores the local user row.</summary>
    private static async Task<int> SignInAsync(AgentHost agent)
    {
        // Opening the gate only in memory; the database row is added separately below.
        agent.Get<IAuthGate>().SetAuthStatus(true, User, "token");
        // Each call takes a fresh context from the factory and disposes it, so the tracked
        // entities never leak between calls.
        await using var db = await agent.Get<IDbContextFactory<LocalDbContext>>().CreateDbContextAsync();
        // The local user's Guid is derived from the uid by FirebaseUidConverter, so it is the same
        // Guid each time for the same uid.
        var user = new LocalUser { UserGuid = FirebaseUidConverter.ToGuid(User), FirebaseUid = User, Username = "player" };
        db.Users.Add(user);
        await db.SaveChangesAsync();
        // EF Core fills in the generated key on save, which is why Id is read only after
        // SaveChangesAsync.
        return user.Id;
    }

    /// <summary>
    /// Takes rows of any entity types and saves them in a single SaveChangesAsync, so related rows
    /// seeded together land together.
    /// </summary>
    private static async Task SeedAsync(AgentHost agent, params object[] rows)
    {
        await using var db = await agent.Get<IDbContextFactory<LocalDbContext>>().CreateDbContextAsync();
        db.AddRange(rows);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Sends a single patch op with the user-id header, as the settings service expects for writes,
    /// and fails the test at once if the patch is refused.
    /// </summary>
    private static async Task DeleteAfterSyncAsync(AgentHost agent) =>
        Assert.True((await agent.Client<SettingsService.SettingsServiceClient>().UpdateSettingsPatchAsync(new UpdateSettingsPatchRequest
        {
            Ops = { new SettingsPatchOp { Path = "/storage/deleteAfterSync", Value = Value.ForBool(true) } }
        }, new Metadata { { "user-id", User } })).Success);

    /// <summary>A synced match: every file uploaded (as library copies unless said otherwise), its raw video on disk.</summary>
    private static async Task<(Guid Match, string Raw)> SeedSyncedAsync(AgentHost agent, int userId, bool libraryCopy = true)
    {
        // A fresh Guid per call lets several synced matches coexist, each with its own raw file
        // named after it.
        var match = Guid.NewGuid();
        var raw = Path.Combine(AgentHost.Root, "recordings", $"{match}.mp4");
        // Three bytes are enough: only the file's existence is checked later, never its content.
        await File.WriteAllBytesAsync(raw, [1, 2, 3]);
        await SeedAsync(agent,
            new LocalMatch { MatchGuid = match, LocalUserId = userId, StartTime = DateTime.UtcNow, Game = "cod-bo7", IsRecordSynced = true, IsDataUploaded = true },
            new LocalMatchFile { MatchGuid = match, Role = "raw", LocalPath = raw, IsUploaded = true, IsLibraryCopy = libraryCopy });
        // Callers keep the raw path to check later whether cleanup removed or kept it.
        return (match, raw);
    }

    /// <summary>
    /// Creates the user's settings, reads them back several ways, then patches one value and checks
    /// the published change event.
    /// </summary>
    [Fact]
    public async Task Settings_are_created_described_and_changes_published()
    {
        await using var agent = await AgentHost.StartAsync();
        agent.Get<IAuthGate>().SetAuthStatus(true, User, "token");
        var settings = agent.Client<SettingsService.SettingsServiceClient>();
        var changes = new List<SettingChanged>();
        // The handler may run on another thread, so the list is locked both here and when it is
        // read; the subscription ends when the test returns.
        using var _ = agent.Get<IEventBus>().Subscribe<SettingChanged>((e, _) => { lock (changes) changes.Add(e); return Task.CompletedTask; });

        var created = await settings.EnsureUserSettingsAsync(new EnsureUserSettingsRequest { UserId = User });
        Assert.Equal(created.SettingsJson, (await settings.GetAllSettingsAsync(new GetAllSettingsRequest { UserId = User })).SettingsJson);
        // With no user given, the effective config still holds the 60 fps framerate.
        Assert.Contains("\"framerate\":60", (await settings.GetEffectiveConfigAsync(new GetAllSettingsRequest())).EffectiveSettingsJson);
        var framerate = (await settings.GetSettingsSchemaAsync(new Empty())).Fields.Single(f => f.Path == "/recording/framerate");
        Assert.True(framerate.EntitlementGated);
        Assert.Contains("60", framerate.EnumValues.Values);
        // Only checked not to throw; the GPU answer depends on the machine.
        await settings.GetGpuCapabilitiesAsync(new Empty());
        Assert.Equal(19041, (await settings.GetCaptureCapabilitiesAsync(new Empty())).MinimumOsBuild);

        var patched = await settings.UpdateSettingsPatchAsync(new UpdateSettingsPatchRequest
        {
            Ops = { new SettingsPatchOp { Path = "/recording/autoRecord", Value = Value.ForBool(false) } }
        }, new Metadata { { "user-id", User } });
        Assert.True(patched.Success, patched.Reason);
        // The event carries the category and key split from the patch path "/recording/autoRecord"
        // and the new value as JSON text "false".
        lock (changes) Assert.Contains(changes, c => (c.Category, c.Key, c.NewValueJson) == ("recording", "autoRecord", "false"));
    }

    /// <summary>
    /// Seeds two matches for the signed-in user and one for another account, then checks that match
    /// lists, statistics and dashboard figures count only the first two.
    /// </summary>
    [Fact]
    public async Task Local_matches_and_dashboard_answer_from_the_database()
    {
        await using var agent = await AgentHost.StartAsync();
        var matches = agent.Client<MatchService.MatchServiceClient>();
        var dashboard = agent.Client<DashboardService.DashboardServiceClient>();
        // Signed out, local reads are refused.
        Assert.Equal(StatusCode.Unauthenticated, (await Assert.ThrowsAsync<RpcException>(() => matches.GetMatchesByGameAsync(new GetMatchesByGameRequest { Game = "cod-bo7" }).ResponseAsync)).StatusCode);

        var userId = await SignInAsync(agent);
        // A second account whose match must be left out of every figure below.
        var other = new LocalUser { UserGuid = Guid.NewGuid(), FirebaseUid = "uid-other" };
        var now = DateTime.UtcNow;
        var (won, lost) = (Guid.NewGuid(), Guid.NewGuid());
        // Results as the match finalization stores them.
        await SeedAsync(agent, other,
            new LocalMatch { MatchGuid = won, LocalUserId = userId, StartTime = now.AddHours(-2), Game = "cod-bo7", MatchResult = "victory", TeamScore = 75, OpposingTeamScore = 60, DurationMs = 600_000 },
            new LocalMatch { MatchGuid = lost, LocalUserId = userId, StartTime = now.AddHours(-1), Game = "cod-bo7", MatchResult = "defeat", DurationMs = 300_000 },
            new LocalMatch { MatchGuid = Guid.NewGuid(), LocalUser = other, StartTime = now, Game = "cod-bo7", MatchResult = "victory", DurationMs = 60_000 },
            new LocalAnalysisSummary { MatchGuid = won, Kills = 12, Deaths = 4, AccuracyPct = 30 },
            new LocalAnalysisSummary { MatchGuid = lost, Kills = 3, Deaths = 6, AccuracyPct = 45 });

        var list = await matches.GetMatchesByGameAsync(new GetMatchesByGameRequest { Game = "cod-bo7" });
        // Newest first: lost started an hour ago, won two hours ago.
        Assert.Equal([lost.ToString(), won.ToString()], list.Matches.Select(m => m.MatchGuid));
        // The score is built from TeamScore and OpposingTeamScore, 75 and 60; the lost match has
        // none set.
        Assert.Equal("75-60", list.Matches[1].Score);
        var stats = await matches.GetGameStatisticsAsync(new GetGameStatisticsRequest { Game = "cod-bo7" });
        // Playtime is 600_000 + 300_000 ms = 900 s; the other account's 60_000 ms match is not
        // counted.
        Assert.Equal((2, 1, 1, 900L), (stats.TotalMatches, stats.Wins, stats.Losses, stats.TotalPlaytimeSeconds));

        var aggregate = await dashboard.GetAggregateStatsAsync(new GetAggregateStatsRequest());
        // 1 win of 2 matches gives 50%, and 900 s / 3600 = 0.25 hours.
        Assert.Equal((2, 50.0, 0.25), (aggregate.TotalMatches, aggregate.WinRatePct, aggregate.TotalPlaytimeHours));
        var bests = await dashboard.GetPersonalBestsAsync(new GetPersonalBestsRequest());
        // Best accuracy is lost's 45 over won's 30; best K/D is won's 12/4 = 3.0 over lost's 3/6 =
        // 0.5.
        Assert.Equal((45.0, lost.ToString(), 3.0, won.ToString()), (bests.BestAccuracyPct, bests.BestAccuracyMatchGuid, bests.HighestKd, bests.HighestKdMatchGuid));
        var trends = await dashboard.GetTrendsAsync(new GetDashboardTrendsRequest { Days = 7 });
        // Both matches started within the last 7 days (2 h and 1 h ago), so the daily counts add
        // up to 2.
        Assert.Equal(2, trends.DataPoints.Sum(p => p.MatchCount));
        var recent = await dashboard.GetRecentMatchAsync(new Empty());
        // The most recent match is the one with the latest start, lost, with its summary's 3
        // kills.
        Assert.Equal((lost.ToString(), 3), (recent.MatchGuid, recent.Kills));
    }

    /// <summary>
    /// Cuts a clip from a real 4-second video, checks the refusals first, then lists, resolves and
    /// deletes it.
    /// </summary>
    [Fact]
    public async Task Clips_are_cut_listed_resolved_and_deleted()
    {
        await using var agent = await AgentHost.StartAsync();
        var userId = await SignInAsync(agent);
        var match = Guid.NewGuid();
        var raw = Path.Combine(AgentHost.Root, "recordings", $"{match}.mp4");
        // ffmpeg writes a 4 s, 320x240, 30 fps H.264 test video with a keyframe every 30 frames,
        // that is once a second; the test waits for it to exit before seeding.
        using (var make = System.Diagnostics.Process.Start("ffmpeg", $"-hide_banner -loglevel error -f lavfi -i testsrc=size=320x240:rate=30 -t 4 -c:v libx264 -g 30 -pix_fmt yuv420p \"{raw}\""))
            await make.WaitForExitAsync();
        // A match owned by a brand-new user that points at the same raw file, so only ownership
        // tells the two apart.
        var foreign = Guid.NewGuid();
        await SeedAsync(agent,
            new LocalMatch { MatchGuid = match, LocalUserId = userId, StartTime = DateTime.UtcNow, Game = "cod-bo7" },
            new LocalMatchFile { MatchGuid = match, Role = "raw", LocalPath = raw, DurationMs = 4000 },
            new LocalMatch { MatchGuid = foreign, LocalUser = new LocalUser { UserGuid = Guid.NewGuid() }, StartTime = DateTime.UtcNow, Game = "cod-bo7" },
            new LocalMatchFile { MatchGuid = foreign, Role = "raw", LocalPath = raw, DurationMs = 4000 });
        var clips = agent.Client<ClipService.ClipServiceClient>();
        var request = new CreateClipRequest { MatchGuid = foreign.ToString(), Game = "cod-bo7", StartMs = 1000, EndMs = 3000, Label = "ace", ShowWatermark = false };

        // Another account's recording and files outside the clips folder are out of reach.
        Assert.Equal(StatusCode.NotFound, (await Assert.ThrowsAsync<RpcException>(() => clips.CreateClipAsync(request).ResponseAsync)).StatusCode);
        // The raw recording sits outside the clips folder, so deleting it is refused as an invalid
        // argument.
        Assert.Equal(StatusCode.InvalidArgument, (await Assert.ThrowsAsync<RpcException>(() => clips.DeleteLocalClipAsync(new DeleteLocalClipRequest { ClipPath = raw }).ResponseAsync)).StatusCode);
        request.MatchGuid = match.ToString();
        // Clearing the field rather than setting false leaves it unset, so the watermark's default
        // applies.
        request.ClearShowWatermark();

        // The watermark (on unless asked off) needs a hardware H.264 encoder, which this machine lacks.
        var styled = await Assert.ThrowsAsync<RpcException>(() => clips.CreateClipAsync(request).ResponseAsync);
        Assert.Equal(StatusCode.FailedPrecondition, styled.StatusCode);
        Assert.Contains("video encoder", styled.Status.Detail);
        // A failed cut leaves nothing behind to list.
        Assert.Empty((await clips.ListLocalClipsAsync(new ListLocalClipsRequest())).Clips);

        request.ShowWatermark = false;
        // A range past the recording's end is refused, and nothing is listed.
        request.EndMs = 5000;
        Assert.Equal(StatusCode.InvalidArgument, (await Assert.ThrowsAsync<RpcException>(() => clips.CreateClipAsync(request).ResponseAsync)).StatusCode);
        Assert.Empty((await clips.ListLocalClipsAsync(new ListLocalClipsRequest())).Clips);
        request.EndMs = 3000;
        var clip = await clips.CreateClipAsync(request);
        // The clip file is named after its label.
        Assert.Equal(("ace.mp4", "h264"), (Path.GetFileName(clip.ClipPath), clip.VideoCodec));
        // Without the watermark the visible file is rewritten from the clean copy, no encoder needed.
        var rewritten = await clips.SetClipWatermarkAsync(new SetClipWatermarkRequest { ClipPath = clip.ClipPath, ShowWatermark = false });
        Assert.Equal((clip.ClipPath, "h264", false), (rewritten.ClipPath, rewritten.VideoCodec, rewritten.ShowWatermark));
        var listed = Assert.Single((await clips.ListLocalClipsAsync(new ListLocalClipsRequest())).Clips);
        // The list answer echoes the label, the match and the 1000 ms start given in the request.
        Assert.Equal((clip.ClipPath, "ace", match.ToString(), 1000), (listed.ClipPath, listed.Label, listed.MatchGuid, listed.StartMs));
        var share = await clips.ResolveShareSourceAsync(new ResolveShareSourceRequest { ClipPath = clip.ClipPath });
        Assert.True(File.Exists(share.ClipPath));
        Assert.True((await clips.DeleteLocalClipAsync(new DeleteLocalClipRequest { ClipPath = clip.ClipPath })).Deleted);
        // Deleting the clip also removes the file that ResolveShareSourceAsync pointed to.
        Assert.False(File.Exists(clip.ClipPath) || File.Exists(share.ClipPath));
        Assert.Empty((await clips.ListLocalClipsAsync(new ListLocalClipsRequest())).Clips);
    }

    /// <summary>
    /// Checks that the storage cleanup dry-run report outlives the agent, because it is written as
    /// a file next to the database.
    /// </summary>
    [Fact]
    public async Task The_storage_dry_run_report_is_kept_beside_the_database()
    {
        // Puts the database in a known folder so the report's location beside it can be read.
        var db = Path.Combine(Directory.CreateDirectory(Path.Combine(AgentHost.Root, "storage")).FullName, "agent.db");
        // Both agent starts below get the same argument and so share one database file.
        var args = $"--ConnectionStrings:LocalDb=Data Source={db}";
        await using (var agent = await AgentHost.StartAsync(args))
        {
            var storage = agent.Client<StorageService.StorageServiceClient>();
            Assert.False((await storage.GetCleanupDryRunStateAsync(new Empty())).Done);
            Assert.True((await storage.ReportCleanupDryRunAsync(new StorageCleanupDryRunReport { Trigger = "first-run", Recordings = 2, Files = 5, Bytes = 1234 })).Done);
        }
        // Read after the first agent is disposed: the report is a JSON file whose Bytes field
        // holds the 1234 reported.
        Assert.Contains("\"Bytes\":1234", File.ReadAllText(Path.Combine(Path.GetDirectoryName(db)!, "storage-cleanup-dry-run.json")));
        // A second start against the same database reads the saved report back as done.
        await using (var agent = await AgentHost.StartAsync(args))
            Assert.True((await agent.Client<StorageService.StorageServiceClient>().GetCleanupDryRunStateAsync(new Empty())).Done);
    }

    /// <summary>
    /// With deleteAfterSync on but deletion switched off by configuration, cleanup deletes nothing:
    /// a non-library copy is skipped as not synced and a synced one as disabled.
    /// </summary>
    [Fact]
    public async Task Cleanup_keeps_temporary_cloud_copies_and_obeys_the_kill_switch()
    {
        // The kill switch is passed as a command-line configuration override.
        await using var agent = await AgentHost.StartAsync("--Storage:Cleanup:DisableDeletion=true");
        var userId = await SignInAsync(agent);
        // Turned on first so that the setting cannot be the reason nothing is deleted.
        await DeleteAfterSyncAsync(agent);
        var (kept, raw) = await SeedSyncedAsync(agent, userId);
        // libraryCopy false marks the upload as a temporary cloud copy, which is not counted as
        // synced.
        var (temporary, _) = await SeedSyncedAsync(agent, userId, libraryCopy: false);
        // The cleanup service is resolved from its own scope, disposed at the end of the test.
        await using var scope = agent.Host.Services.CreateAsyncScope();
        var cleanup = scope.ServiceProvider.GetRequiredService<ILocalRecordingCleanupService>();

        Assert.Equal(LocalRecordingCleanupOutcome.SkippedNotSynced, (await cleanup.CleanupAsync(temporary)).Outcome);
        var disabled = await cleanup.CleanupAsync(kept);
        Assert.Equal(LocalRecordingCleanupOutcome.SkippedDisabled, disabled.Outcome);
        // The note names the configuration key that blocked the deletion.
        Assert.Contains("Storage:Cleanup:DisableDeletion", disabled.Note);
        Assert.True(File.Exists(raw));
    }

    [Fact]
    public async Task Synced_recordings_are_deleted_when_the_setting_allows()
    {
        // Runs the sync event against a real agent wired to CloudStandIn; only the match synced
        // after deleteAfterSync was turned on loses its raw file.
        await using var api = await CloudStandIn.StartAsync();
        await using var agent = await AgentHost.StartAsync(api.AgentArgs);
        var userId = await CloudStandIn.SignInAsync(agent, User);
        var bus = agent.Get<IEventBus>();
        // The outbox raises MatchFilesSynced once every file of a match is confirmed uploaded.
        var (off, offRaw) = await SeedSyncedAsync(agent, userId);
        // Published while deleteAfterSync is still off, so this match's recording must survive.
        await bus.PublishAsync(new MatchFilesSynced(off));
        await DeleteAfterSyncAsync(agent);
        var (on, raw) = await SeedSyncedAsync(agent, userId);
        await bus.PublishAsync(new MatchFilesSynced(on));

        // Polls for up to 60 seconds until the file is gone; Eventually returns the last value
        // even on timeout, so a file still on disk fails the test.
        Assert.False(await SignInTests.Eventually(() => Task.FromResult(File.Exists(raw)), exists => !exists, 60));
        Assert.True(File.Exists(offRaw));
    }
}
