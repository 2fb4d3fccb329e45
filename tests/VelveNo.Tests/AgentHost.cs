using System.Runtime.CompilerServices;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using VelveNo.WindowsApp.Core.Host.Ipc;
using VelveNo.WindowsApp.Core.Host.Ipc.Security;
using VelveNo.WindowsApp.Core.Shared;

namespace VelveNo.Tests;

/// <summary>Tests that start the agent share process-wide environment variables, so they run one at a time.</summary>
[CollectionDefinition(AgentHost.Collection, DisableParallelization = true)]
public sealed class AgentCollection;

/// <summary>
/// The agent as the program builds it, on a free loopback port, with the session token handed over the way the
/// launching app does, and a fresh database; reached by the generated gRPC clients.
/// </summary>
public sealed class AgentHost : IAsyncDisposable
{
    public const string Collection = "agent";
    public const string Token = "test-launch-token";

    /// <summary>AppPaths resolves its roots once per process: point them at a temporary folder before anything reads them.</summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("velveno-tests-").FullName;

    [ModuleInitializer]
    internal static void PointRootsAtTemp()
    {
        Environment.SetEnvironmentVariable(AppPaths.DataRootEnvVar, Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable(AppPaths.ConfigRootEnvVar, Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable(AppPaths.RecordingsRootEnvVar, Path.Combine(Root, "recordings"));
    }

    public IHost Host { get; }
    public int Port { get; }
    public GrpcChannel Channel { get; }

    private AgentHost(IHost host, int port)
    {
        Host = host;
        Port = port;
        var http = new HttpClient { DefaultRequestHeaders = { { SessionTokenProvider.HeaderName, Token } } };
        Channel = GrpcChannel.ForAddress($"http://127.0.0.1:{port}", new GrpcChannelOptions { HttpClient = http, DisposeHttpClient = true });
    }

    /// <summary>Starts the agent; <paramref name="args"/> are extra command-line settings (--Section:Key=value).</summary>
    public static async Task<AgentHost> StartAsync(params string[] args)
    {
        foreach (var dir in new[] { "data", "config", "recordings" }.Select(d => Path.Combine(Root, d)))
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.CreateDirectory(dir);
        }
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable(GrpcKestrel.IpcPortEnvVar, port.ToString());
        Environment.SetEnvironmentVariable(SessionTokenProvider.TokenEnvVar, Token);
        string[] defaults =
        [
            $"--ConnectionStrings:LocalDb=Data Source={Path.Combine(Root, "data", "agent.db")}",
            "--MediaTools:FfmpegPath=/usr/bin/ffmpeg",
        ];
        var host = Builder([.. defaults, .. args]).Build();
        await host.StartAsync();
        return new AgentHost(host, port);
    }

    /// <summary>The program's own builder.</summary>
    private static IHostBuilder Builder(string[] args) => VelveNo.WindowsService.Program.CreateHostBuilder(args);

    public T Client<T>() where T : ClientBase<T> => (T)Activator.CreateInstance(typeof(T), Channel)!;

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    public async ValueTask DisposeAsync()
    {
        Channel.Dispose();
        await Host.StopAsync();
        Host.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
    }
}
