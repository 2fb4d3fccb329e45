/*
 * Runs the whole agent host to check crash recovery, the refusal of a recording without a session,
 * and the hardware encoder gate. The recovery test starts one host to sign a user in and journal a
 * recording owned by an already-ended process, then disposes it. It writes the damaged files a
 * crash would leave, starts a second host on the same database, and polls the finalization journal
 * until the recording reaches a terminal status. Media are made and inspected with the system
 * ffmpeg through the Ffmpeg helper. The gate test builds hosts from the program's own builder with
 * the tool path overridden.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain;
using VelveNo.WindowsApp.Core.Features.Recording.Application;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;
using VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Encoding;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Data.Models;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsService;

namespace VelveNo.Tests.Devices;

[Collection(AgentHost.Collection)]
public sealed class RecoveryAndGateTests
{
    [Fact]
    public async Task A20_an_interrupted_recording_left_by_a_dead_agent_is_salvaged_and_finalized_at_the_next_start()
    {
        // Each run gets its own directory under the shared agent root for its database, recordings
        // and sidecars.
        var dir = Directory.CreateDirectory(Path.Combine(AgentHost.Root, "crash-" + Guid.NewGuid().ToString("N"))).FullName;
        // Both hosts get this same connection string, which is how the second start finds the
        // journal entry the first one wrote.
        var db = $"--ConnectionStrings:LocalDb=Data Source={Path.Combine(dir, "agent.db")}";
        var temp = Path.Combine(dir, "recordings", "temp", "cod-bo7_match_2025-01-01_12-00-00.partial.mp4");
        var final = Path.Combine(dir, "recordings", "cod-bo7_match_2025-01-01_12-00-00.mp4");
        var (match, userGuid) = (Guid.NewGuid(), Guid.NewGuid());
        int deadPid, owner;
        // The id of a process that has already exited is journaled as the recording's agent
        // process, so at the next start the recording's owner is no longer running.
        using (var gone = Process.Start("true")!) { await gone.WaitForExitAsync(); deadPid = gone.Id; }

        // The earlier run: a user had signed in on this machine, and a recording was journaled at its start
        // by an agent process that is gone now.
        await using (var earlier = await AgentHost.StartAsync(db))
        {
            var users = earlier.Get<ILocalUserRepository>();
            await users.AddOrUpdateAsync(new LocalUser
            {
                UserGuid = userGuid, FirebaseUid = "uid-crash", HomeAccountId = "uid-crash",
                LastOnlineAuthAtUtc = DateTimeOffset.UtcNow.AddDays(-1),
            });
            // The journal entry and, later, the match row carry the user's database row id, not
            // its Guid.
            owner = (await users.GetAsync(userGuid))!.Id;
            // The sidecar paths are derived from the temp path the same way the crash files below
            // are named. Path.ChangeExtension(temp, null) drops only the final ".mp4", so the game
            // WAV sits next to the ".partial" video.
            var recording = new InProgressRecording(temp, final, Path.ChangeExtension(temp, null) + "_game.wav", null, null,
                Path.ChangeExtension(temp, ".controller.json"), temp + ".json", 30, "{}", DateTimeOffset.UtcNow.AddMinutes(-5),
                "cod-bo7", null, null, Guid.NewGuid(), deadPid, DateTime.UtcNow.AddMinutes(-6));
            await earlier.Get<IJournaledFinalizationRunner>().RecordRecordingStartedAsync(match, Guid.NewGuid(), Guid.NewGuid(),
                recording, owner);
        }

        // What the crash left on disk: a fragmented MP4 torn inside its last fragment, a game WAV whose sizes were
        // never written back (and half a sample frame at its end), the video's time base and a torn input line.
        Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
        // A 3-second 30 fps clip with a keyframe every 15 frames. frag_keyframe with empty_moov
        // starts a fragment at each keyframe, about half a second each, so most of the video
        // survives losing its tail.
        await Ffmpeg($"-f lavfi -i testsrc=size=320x240:rate=30 -t 3 -c:v libx264 -pix_fmt yuv420p -g 15 -movflags +frag_keyframe+empty_moov -y \"{temp}\"");
        // Cutting 700 bytes tears the last fragment, as a crash during a write would.
        using (var video = File.OpenWrite(temp)) video.SetLength(video.Length - 700);
        var wav = Path.ChangeExtension(temp, null) + "_game.wav";
        // 4 × 48,000 bytes is one second of 16-bit stereo at 48 kHz.
        using (var writer = new WavFileWriter(wav, 48_000, 2, 16)) await writer.WriteAsync(new byte[4 * 48_000], default);
        using (var torn = File.OpenWrite(wav))
        {
            // Zeroing the RIFF size at offset 4 and the data size at offset 40 leaves a header
            // that claims no data, so the sizes have to come from the file length.
            foreach (var sizeField in new[] { 4, 40 }) { torn.Position = sizeField; torn.Write(new byte[4]); }
            torn.Seek(0, SeekOrigin.End);
            // Two extra bytes are half of a 4-byte stereo sample frame.
            torn.Write(new byte[2]);
        }
        // The video sidecar holds the gate-open time as UTC ticks five minutes back, plus a video
        // QPC value.
        await File.WriteAllTextAsync(temp + ".json", $"{{\"gate_opened_utc_ticks\":{DateTime.UtcNow.AddMinutes(-5).Ticks},\"video_qpc\":1000}}");
        // The second JSON line breaks off mid-object, like an input log interrupted while writing.
        await File.WriteAllTextAsync(Path.ChangeExtension(temp, ".controller.json"), "{\"t\":1}\n{\"t\":");
        // Every file's last write time is set a minute in the past before the second start.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(temp)!)) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(-1));

        // StartGraceSeconds=0 is passed to this second start only.
        await using var agent = await AgentHost.StartAsync(db, "--OfflineSession:StartGraceSeconds=0");
        var journal = agent.Get<IFinalizationJournal>();
        // Polls every 500 ms for at most 120 rounds, about a minute, and stops early at either
        // terminal status.
        for (var i = 0; i < 120 && (await journal.GetAsync(match))?.Status is not ("Completed" or "TerminalFailed"); i++)
            await Task.Delay(500);

        var row = await journal.GetAsync(match);
        Assert.Equal("Completed", row?.Status);
        // Finalization consumed the temp video.
        Assert.False(File.Exists(temp));
        await using var context = await agent.Get<IDbContextFactory<LocalDbContext>>().CreateDbContextAsync();
        var raw = await context.MatchFiles.SingleAsync(f => f.MatchGuid == match && f.Role == "raw");
        Assert.True(File.Exists(raw.LocalPath));
        // More than one second must survive from the 3-second clip after its torn tail is lost.
        Assert.True(raw.DurationMs > 1000, $"{raw.DurationMs} ms");
        var probe = await Ffmpeg($"-i \"{raw.LocalPath}\" -f null -");
        // ffmpeg prints the input's stream list to stderr. An AAC audio stream shows the salvaged
        // WAV was muxed in.
        Assert.Contains("Audio: aac", probe);
        // The match keeps the owner the earlier run recorded in the journal.
        Assert.Equal(owner, (await context.Matches.SingleAsync(m => m.MatchGuid == match)).LocalUserId);
    }

    [Fact]
    public async Task Recording_start_without_a_current_session_is_refused()
    {
        await using var agent = await AgentHost.StartAsync();
        var failures = new List<RecordingFailedEvent>();
        // Failures arrive through the event bus. The handler locks because it may run on a thread
        // other than the test's.
        using var _ = agent.Get<IEventBus>().Subscribe<RecordingFailedEvent>((e, _) => { lock (failures) failures.Add(e); return Task.CompletedTask; });
        var orchestrator = agent.Get<IRecordingOrchestrator>();
        var session = new GameSessionId(Guid.NewGuid());

        // This session id is new and was never started, so it cannot be the current session.
        await Assert.ThrowsAsync<InvalidOperationException>(() => orchestrator.StartRecordingAsync(session, new MatchId(Guid.NewGuid())));
        Assert.Equal(RecordingFailureCode.SessionMismatch, Assert.Single(failures).Code);
        Assert.False(orchestrator.IsRecording(session));
    }

    [Fact]
    public async Task HardwareEncoderGate_opens_on_the_first_family_that_encodes_and_names_a_tool_that_cannot_start()
    {
        // A stand-in encoder tool on which only the NVIDIA family encodes (H.264, AV1 and the advanced arguments).
        var tool = Path.Combine(Directory.CreateDirectory(Path.Combine(AgentHost.Root, "tools")).FullName, "ffmpeg-nvenc");
        // The script exits 0 whenever an argument contains _nvenc, which covers the H.264, AV1 and
        // advanced-argument probes.
        await File.WriteAllTextAsync(tool, "#!/bin/sh\ncase \"$*\" in *_nvenc*) exit 0;; esac\nexit 1\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var open = await ProbedGate(tool);
        Assert.True(open.CanStartNewSession(DateTimeOffset.UtcNow, out _));
        // Because every _nvenc probe passes, the gate reaches the top tier, with AV1 through
        // av1_nvenc.
        Assert.Equal(("nvenc", EncoderFeatureTier.HdrAndAv1, "av1_nvenc"), (open.BestEncoderName, open.FeatureTier, open.Av1Support?.EncoderName));
        // No NVIDIA driver here: the native encoder is not trusted, recordings go through the ffmpeg encoder.
        Assert.False(open.NativeNvenc!.Available);

        // The suffix names a file that doesn't exist, so the tool cannot start.
        var blocked = await ProbedGate(tool + "-missing");
        Assert.False(blocked.CanStartNewSession(DateTimeOffset.UtcNow, out var reason));
        // The refusal reason quotes the native start error, 2 for a file that isn't found.
        Assert.StartsWith("ffmpeg could not be started (Win32 2:", reason);
        Assert.Equal(1, blocked.ProbeAttemptCount); // a refusal inside the re-probe floor does not probe again

        static async Task<HardwareEncoderGate> ProbedGate(string ffmpeg)
        {
            // Each call builds a new host and service provider, so the two gates share no probe
            // state. The host is built but not started, and only the explicit ProbeNowAsync
            // probes.
            var gate = Program.CreateHostBuilder([$"--MediaTools:FfmpegPath={ffmpeg}"]).Build().Services.GetRequiredService<HardwareEncoderGate>();
            await gate.ProbeNowAsync();
            return gate;
        }
    }

    private static async Task<string> Ffmpeg(string args)
    {
        // Only stderr is redirected, because that is where ffmpeg writes its log and stream
        // descriptions.
        using var p = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-hide_banner " + args) { RedirectStandardError = true })!;
        // Reading stderr to the end before waiting keeps ffmpeg from blocking on a full pipe.
        var stderr = await p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // A nonzero exit fails the test with ffmpeg's log as the message.
        Assert.True(p.ExitCode == 0, stderr);
        return stderr;
    }
}
