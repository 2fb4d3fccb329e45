using System.Diagnostics;
using System.Text;
using Microsoft.EntityFrameworkCore;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Data;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.Tests.Sync;

/// <summary>
/// The cloud API stand-in (stubs/VelveNo.Api.StandIn) run from its built dll as a child process on a free loopback
/// port with a temporary data folder; <see cref="AgentArgs"/> point the agent at it.
/// </summary>
public sealed class CloudStandIn : IAsyncDisposable
{
    private readonly Process _process;

    public int Port { get; }
    public string DataDirectory { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}";
    /// <summary>The agent's settings that point it at the stand-in (and poll the outbox every second).</summary>
    public string[] AgentArgs => [$"--DataSync:ApiBaseAddress={BaseUrl}/", $"--ApiBaseUrl={BaseUrl}", "--DataSync:WorkerPollIntervalSeconds=1"];

    private CloudStandIn(Process process, int port, string dataDirectory) =>
        (_process, Port, DataDirectory) = (process, port, dataDirectory);

    /// <summary>Starts the stand-in; <paramref name="args"/> are extra settings (--StandIn:PartSizeBytes=...).</summary>
    public static async Task<CloudStandIn> StartAsync(params string[] args)
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var configuration = testBin.Parent!.Name;
        var repo = testBin;
        while (!File.Exists(Path.Combine(repo.FullName, "VelveNo.slnx"))) repo = repo.Parent!;
        var dll = Path.Combine(repo.FullName, "stubs", "VelveNo.Api.StandIn", "bin", configuration, "net10.0", "VelveNo.Api.StandIn.dll");

        var port = FreePort();
        var data = Directory.CreateTempSubdirectory("velveno-api-").FullName;
        var start = new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{port}", $"--StandIn:DataDirectory={data}", .. args])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        var process = Process.Start(start)!;
        var output = new StringBuilder();
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var standIn = new CloudStandIn(process, port, data);
        using var http = new HttpClient();
        for (var deadline = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
        {
            try
            {
                if ((await http.GetAsync($"{standIn.BaseUrl}/health")).IsSuccessStatusCode) return standIn;
                if (DateTime.UtcNow > deadline) throw new HttpRequestException("no /health");
            }
            catch (HttpRequestException) when (!process.HasExited && DateTime.UtcNow < deadline)
            {
            }
            catch (HttpRequestException)
            {
                await standIn.DisposeAsync();
                lock (output) throw new InvalidOperationException($"The API stand-in did not start ({dll}):\n{output}");
            }
        }
    }

    /// <summary>A loopback port nothing listens on.</summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>An unsigned JWT naming the user, as the desktop app pushes a Firebase ID token.</summary>
    public static string Token(string uid, string email, DateTimeOffset expires)
    {
        static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{B64("""{"alg":"RS256","typ":"JWT"}""")}.{B64($$"""{"sub":"{{uid}}","email":"{{email}}","exp":{{expires.ToUnixTimeSeconds()}}}""")}.c2ln";
    }

    /// <summary>
    /// Signs <paramref name="uid"/> in through the agent's AuthService (registering on the API when it asks) and,
    /// as the test's own step behind the licence gate, sets the entitlements input of the program's AgentGate
    /// (no envelope verifies here); returns the signed-in local user's id once the sync owner resolves.
    /// </summary>
    public static async Task<int> SignInAsync(AgentHost agent, string uid)
    {
        var auth = agent.Client<AuthService.AuthServiceClient>();
        if ((await auth.UpdateAuthStatusAsync(SignInTests.Push(uid))).Reason == "not-registered")
        {
            Assert.True((await auth.CompleteUserRegistrationAsync(new UserRegistrationRequest { UserId = uid, UserName = uid, AgeConfirmed = true })).Success);
        }
        agent.Get<IEntitlementsGate>().SetEntitlementsStatus(true, DateTimeOffset.UtcNow.AddDays(1));
        Assert.True(agent.Get<IAgentGate>().IsOpen);
        var owner = await SignInTests.Eventually(() => agent.Get<ISyncOwner>().GetCurrentAsync(), o => o is not null);
        return owner!.LocalUserId;
    }

    /// <summary>A finalized match as the finalization leaves it: the match row, its video, mic and manifest rows and files.</summary>
    public static async Task<Guid> SeedMatchAsync(AgentHost agent, int localUserId, string result = "victory", string map = "skyline")
    {
        var guid = Guid.NewGuid();
        var dir = Directory.CreateDirectory(Path.Combine(AgentHost.Root, "recordings", guid.ToString("N"))).FullName;
        var now = DateTime.UtcNow;
        await using var db = await agent.Get<IDbContextFactory<LocalDbContext>>().CreateDbContextAsync();
        db.Matches.Add(new LocalMatch
        {
            MatchGuid = guid, LocalUserId = localUserId, StartTime = now.AddMinutes(-12), Game = "cod-bo7", MapName = map,
            GameMode = "domination", MatchResult = result, TeamScore = 200, OpposingTeamScore = 150, LobbyType = "ranked",
            StartingSR = 1000, EndingSR = 1020, DurationMs = 600_000, UpdatedAtUtc = now,
        });
        foreach (var (role, name, size) in new[] { ("raw", "match.mp4", 3000), ("audio_mic", "match_mic.m4a", 500), ("manifest", "match.manifest.json", 200) })
        {
            var path = Path.Combine(dir, name);
            await File.WriteAllBytesAsync(path, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            db.MatchFiles.Add(new LocalMatchFile { MatchGuid = guid, Role = role, LocalPath = path, SizeBytes = size, DurationMs = 600_000, CreatedAtUtc = now, UpdatedAtUtc = now });
        }
        await db.SaveChangesAsync();
        return guid;
    }

    /// <summary>Sync Now through the agent; waits until the stand-in holds the match.</summary>
    public async Task SyncAsync(AgentHost agent, string uid, Guid match)
    {
        Assert.True((await agent.Client<SyncService.SyncServiceClient>().TriggerSyncNowAsync(new Google.Protobuf.WellKnownTypes.Empty())).Success);
        var stored = PathOf("users", uid, "matches", match.ToString("D"), "match.json");
        Assert.True(await SignInTests.Eventually(() => Task.FromResult(File.Exists(stored)), x => x));
    }

    /// <summary>A file the stand-in stores, relative to its data folder (see FolderStore).</summary>
    public string PathOf(params string[] parts) => Path.Combine([DataDirectory, .. parts]);

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
        Directory.Delete(DataDirectory, recursive: true);
    }
}
