using System.Diagnostics;
using System.Text;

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
    public string[] AgentArgs => [$"--DataSync:ApiBaseAddress={BaseUrl}/", $"--ApiBaseUrl={BaseUrl}"];

    private CloudStandIn(Process process, int port, string dataDirectory) =>
        (_process, Port, DataDirectory) = (process, port, dataDirectory);

    public static async Task<CloudStandIn> StartAsync()
    {
        var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
        var configuration = testBin.Parent!.Name;
        var repo = testBin;
        while (!File.Exists(Path.Combine(repo.FullName, "VelveNo.slnx"))) repo = repo.Parent!;
        var dll = Path.Combine(repo.FullName, "stubs", "VelveNo.Api.StandIn", "bin", configuration, "net10.0", "VelveNo.Api.StandIn.dll");

        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var data = Directory.CreateTempSubdirectory("velveno-api-").FullName;
        var process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { dll, "--urls", $"http://127.0.0.1:{port}", $"--StandIn:DataDirectory={data}" },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        })!;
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

    /// <summary>An unsigned JWT naming the user, as the desktop app pushes a Firebase ID token.</summary>
    public static string Token(string uid, string email, DateTimeOffset expires)
    {
        static string B64(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"{B64("""{"alg":"RS256","typ":"JWT"}""")}.{B64($$"""{"sub":"{{uid}}","email":"{{email}}","exp":{{expires.ToUnixTimeSeconds()}}}""")}.c2ln";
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
