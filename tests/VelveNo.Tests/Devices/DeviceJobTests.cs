using System.Diagnostics;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.Tests.Devices;

/// <summary>A6, A7 and A9 through the started agent (the Linux launcher's device stand-ins).</summary>
[Collection(AgentHost.Collection)]
public sealed class DeviceJobTests : IDisposable
{
    /// <summary>The watched game's process name, unique to this run (Linux keeps 15 characters of it).</summary>
    private static readonly string GameProcess = $"vn-game-{Random.Shared.Next(0x10000):x4}";
    /// <summary>
    /// The name the agent should report for the watched game's session.
    /// </summary>
    private const string GameName = "Call of Duty: Black Ops 6";
    /// <summary>
    /// Every game process this test started, killed and disposed in Dispose.
    /// </summary>
    private readonly List<Process> _games = [];

    [Fact]
    public async Task AudioService_answers_from_the_audio_device_manager()
    {
        // Two render devices and one capture device, given as indexed configuration keys.
        await using var agent = await AgentHost.StartAsync(
            "--StandIns:RenderDevices:0:Id=spk-1", "--StandIns:RenderDevices:0:Name=Speakers",
            "--StandIns:RenderDevices:1:Id=hdmi-1", "--StandIns:RenderDevices:1:Name=Monitor",
            "--StandIns:CaptureDevices:0:Id=mic-1", "--StandIns:CaptureDevices:0:Name=Headset mic");
        var audio = agent.Client<AudioService.AudioServiceClient>();

        var render = await audio.GetRenderDevicesAsync(new GetRenderDevicesRequest());
        // Render devices come back in configured order, each with its name.
        Assert.Equal(["spk-1:Speakers", "hdmi-1:Monitor"], render.Devices.Select(d => $"{d.Id}:{d.FriendlyName}"));
        Assert.All(render.Devices, d => Assert.Equal((DeviceState.Active, false, 48000), (d.State, d.IsDefault, d.Format.SampleRate)));
        Assert.Equal("mic-1", Assert.Single((await audio.GetCaptureDevicesAsync(new GetCaptureDevicesRequest())).Devices).Id);

        // No sound hardware: no default device, no levels, nothing to stream, and setting a default is refused.
        Assert.Null((await audio.GetDefaultRenderDeviceAsync(new GetDefaultRenderDeviceRequest())).Device);
        // No levels means an empty response, equal field for field to a new one.
        Assert.Equal(new GetAudioLevelsResponse(), await audio.GetAudioLevelsAsync(new GetAudioLevelsRequest { DeviceId = "spk-1" }));
        Assert.False((await audio.SetDefaultDeviceAsync(new SetDefaultDeviceRequest { DeviceId = "hdmi-1", DataFlow = DataFlow.Render })).Success);
        // The stream call itself returns; the NotFound error surfaces on the first read.
        using var levels = audio.StreamAudioLevels(new StreamAudioLevelsRequest { DeviceId = "spk-1" });
        var missing = await Assert.ThrowsAsync<RpcException>(() => levels.ResponseStream.MoveNext());
        Assert.Equal(StatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task A_watched_game_process_is_reported_as_a_game_session_and_its_end_too()
    {
        await using var agent = await AgentHost.StartAsync($"--Games:0:ProcessName={GameProcess}");
        var games = agent.Client<GameService.GameServiceClient>();
        await SignInAsync(agent);
        // Signed in but with no game running, the phase is NotInGame.
        Assert.Equal(GamePhase.NotInGame, (await games.GetGameStateAsync(new Empty())).GamePhase);

        var game = StartGame();
        var running = await Until(() => games.GetGameStateAsync(new Empty()).ResponseAsync, s => s.GamePhase != GamePhase.NotInGame);
        // A started game is first reported in its menus, with its game id and name.
        Assert.Equal((GameId.CallOfDuty, GameName, GamePhase.InMenus), (running.GameId, running.GameName, running.GamePhase));

        game.Kill();
        var ended = await Until(() => games.GetGameStateAsync(new Empty()).ResponseAsync, s => s.GamePhase == GamePhase.NotInGame);
        // Once the process is gone, the game id falls back to Unspecified.
        Assert.Equal(GameId.Unspecified, ended.GameId);
    }

    [Fact]
    public async Task A_manual_recording_of_the_captured_frames_is_finalized_into_a_video_with_its_audio_tracks()
    {
        await using var agent = await AgentHost.StartAsync($"--Games:0:ProcessName={GameProcess}");
        var recording = agent.Client<RecordingService.RecordingServiceClient>();
        // Before sign-in, and with no game running, a manual recording is refused.
        Assert.False((await recording.StartManualRecordingAsync(new StartManualRecordingRequest())).Accepted);

        await SignInAsync(agent);
        StartGame();
        // Waits for the agent's game session context, which the recording needs.
        await Until(() => agent.Get<IGameSessionQuery>().GetCurrentContextAsync(default).AsTask(), s => s is not null);

        var started = await recording.StartManualRecordingAsync(new StartManualRecordingRequest());
        Assert.True(started.Accepted, started.Reason);
        // Waits for at least 20 captured frames, so there is something to write.
        var status = await Until(() => recording.GetRecordingStatusAsync(new Empty()).ResponseAsync, s => s.FramesCaptured >= 20);
        Assert.Equal((true, started.RecordingId), (status.IsRecording, status.RecordingId));
        // Buffer use is a fraction from 0 to 1.
        Assert.InRange(status.BufferUtilization, 0, 1);

        var stopped = await recording.StopRecordingAsync(new StopRecordingRequest());
        Assert.True(stopped.Accepted, stopped.Reason);
        Assert.False((await recording.GetRecordingStatusAsync(new Empty())).IsRecording);

        var recordings = Path.Combine(AgentHost.Root, "recordings");
        // Files ending in .partial.mp4 are skipped, so only a finished video is probed.
        var video = await Until(() => Task.FromResult(Directory.EnumerateFiles(recordings, "*.mp4", SearchOption.AllDirectories)
            .FirstOrDefault(f => !f.EndsWith(".partial.mp4", StringComparison.Ordinal))), f => f is not null);
        // ffmpeg given only an input prints the file's streams to standard error, which is read
        // whole.
        var probe = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", ["-hide_banner", "-i", video!]) { RedirectStandardError = true })!;
        var streams = await probe.StandardError.ReadToEndAsync();
        Assert.Contains("Video: h264", streams);
        Assert.Contains("Audio:", streams);
    }

    /// <summary>
    /// The test's own call signs a user in at the gate (the licence check, entitlements, stays unverified): a game
    /// session starts only for a signed-in user.
    /// </summary>
    private static async Task SignInAsync(AgentHost agent)
    {
        // Both the gate and the identity context are set, as a real sign-in would set them.
        agent.Get<AgentGate>().SetAuthStatus(true, "user-1", "test-access-token");
        await agent.Get<IIdentityContext>().UpgradeToOnlineSessionAsync(AuthenticatedUser.Create(
            "user-1", "player", "player@example.com", "test-access-token", null, DateTimeOffset.UtcNow.AddHours(1), new SystemClock()));
    }

    /// <summary>A process named as the watched game: a copy of sleep under that name.</summary>
    private Process StartGame()
    {
        var exe = Path.Combine(Directory.CreateDirectory(Path.Combine(AgentHost.Root, "game")).FullName, GameProcess);
        // The name is fixed for the whole run, so the copy is made once and later games reuse it.
        if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
        // sleep 120 keeps the process alive for at most two minutes.
        var game = Process.Start(exe, "120");
        _games.Add(game);
        return game;
    }

    public void Dispose()
    {
        foreach (var game in _games)
        {
            // Games a test already killed are only disposed.
            if (!game.HasExited) game.Kill();
            game.Dispose();
        }
    }

    private static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        // Reads at least once, and the deadline is checked only after a failed read, so a late
        // success still returns.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var value = await read();
            if (done(value)) return value;
            // The message holds the last value read.
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"still {value} after 30 s");
            await Task.Delay(200);
        }
    }
}
