using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using OpenCvSharp;
using VelveNo.Tests.Sync;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Data;

namespace VelveNo.Tests.Detection;

/// <summary>
/// A10 through the started agent: a watched game's window shows a lobby, a loading screen with map and mode and a
/// result banner; the match is found by OCR, recorded, stopped at its end, finalized and planned for sync.
/// </summary>
[Collection(AgentHost.Collection)]
public sealed class AutoRecordingTests
{
    private static readonly string GameProcess = $"vn-auto-{Random.Shared.Next(0x10000):x4}";

    // Where the shipped cod-bo6 policy reads its text (fractions of the screen: x, y, width, height).
    private static readonly (double, double, double, double) Header = (0.03, 0.03, 0.35, 0.06), Sr = (0.03, 0.1, 0.2, 0.05),
        Status = (0.35, 0.85, 0.3, 0.06), Map = (0.3, 0.7, 0.4, 0.08), Mode = (0.3, 0.78, 0.4, 0.06), Banner = (0.25, 0.35, 0.5, 0.15);

    /// <summary>A 1280x720 game screen with each text centred in its place, as tall as a game draws it.</summary>
    private static void Screen(string folder, string name, params (string Text, (double X, double Y, double W, double H) At)[] lines)
    {
        using var screen = new Mat(720, 1280, MatType.CV_8UC3, new Scalar(40, 30, 20));
        foreach (var (text, (x, y, w, h)) in lines)
        {
            var unit = Cv2.GetTextSize(text, HersheyFonts.HersheySimplex, 1.0, 2, out _);
            var scale = Math.Min(0.7 * h * 720 / unit.Height, 0.9 * w * 1280 / unit.Width);
            var size = Cv2.GetTextSize(text, HersheyFonts.HersheySimplex, scale, 2, out _);
            Cv2.PutText(screen, text, new Point((x + w / 2) * 1280 - size.Width / 2, (y + h / 2) * 720 + size.Height / 2),
                HersheyFonts.HersheySimplex, scale, Scalar.White, 2);
        }
        Cv2.ImWrite(Path.Combine(folder, name), screen);
    }

    [Fact]
    public async Task A_watched_games_match_is_recorded_from_its_screens_finalized_and_queued_for_sync()
    {
        var frames = Directory.CreateDirectory(Path.Combine(AgentHost.Root, "auto-frames")).FullName;
        Screen(frames, "00-lobby.png", ("RANKED PLAY", Header), ("SR 3450", Sr), ("MATCH STARTING", Status));
        Screen(frames, "01-loading.png", ("NUKETOWN", Map), ("TEAM DEATHMATCH", Mode));
        Screen(frames, "02-result.png", ("VICTORY", Banner));
        // The lobby again, long enough for the match's finalization window to close before the next one starts.
        for (var i = 3; i < 12; i++) Screen(frames, $"{i:d2}-lobby.png", ("RANKED PLAY", Header), ("SR 3450", Sr));

        await using var api = await CloudStandIn.StartAsync();
        await using var agent = await AgentHost.StartAsync([.. api.AgentArgs, $"--Games:0:ProcessName={GameProcess}",
            $"--StandIns:Frames={frames}", "--StandIns:SecondsPerImage=3"]);
        // The user signs in (the licence check stays closed: no entitlements, free caps, no upload).
        var auth = agent.Client<AuthService.AuthServiceClient>();
        Assert.Equal("not-registered", (await auth.UpdateAuthStatusAsync(SignInTests.Push("uid-auto"))).Reason);
        Assert.True((await auth.CompleteUserRegistrationAsync(new() { UserId = "uid-auto", UserName = "auto", AgeConfirmed = true })).Success);

        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(AgentHost.Root, "game")).FullName, GameProcess);
        File.Copy("/bin/sleep", exe, overwrite: true);
        using var game = Process.Start(exe, "120");
        try
        {
            var db = agent.Get<IDbContextFactory<LocalDbContext>>();
            var planned = await SignInTests.Eventually(async () =>
            {
                await using var c = await db.CreateDbContextAsync();
                return await c.SyncQueue.FirstOrDefaultAsync(q => q.Type == "match");
            }, q => q is not null, seconds: 90);

            Assert.NotNull(planned);
            await using var c = await db.CreateDbContextAsync();
            var match = await c.Matches.SingleAsync(m => m.MatchGuid == planned.CorrelationGuid);
            Assert.Equal((c.Users.Single().Id, "cod-bo6", "nuketown", "tdm", "victory", "ranked_play", 3450),
                (match.LocalUserId, match.Game, match.MapName, match.GameMode, match.MatchResult, match.LobbyType, match.StartingSR));
            var files = await c.MatchFiles.Where(f => f.MatchGuid == match.MatchGuid).ToListAsync();
            Assert.All(files, f => Assert.True(File.Exists(f.LocalPath), f.LocalPath));
            Assert.Equal(["manifest", "raw"], files.Select(f => f.Role).Order());
            // The video is named after the match's facts.
            Assert.Matches(@"^cod-bo6_nuketown_team-deathmatch_match_.*\.mp4$", Path.GetFileName(files.Single(f => f.Role == "raw").LocalPath));
        }
        finally
        {
            game.Kill();
        }
    }
}
