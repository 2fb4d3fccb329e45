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
/// The agent as the Linux launcher builds it (the program with the device stand-ins), on a free loopback port, with
/// the session token handed over the way the launching app does, and a fresh database; reached by the generated
/// gRPC clients. The capture stand-in shows the fixture's picture (a frames folder it fills); a test passes
/// --StandIns:Frames=its-folder (or any other setting) to StartAsync to change that.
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
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
        };
        // The agent reads the desktop's UI language (match detection refuses an invariant one, as a C/POSIX locale
        // gives): run it as an English desktop does.
        if (System.Globalization.CultureInfo.CurrentUICulture.Equals(System.Globalization.CultureInfo.InvariantCulture))
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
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
        foreach (var dir in new[] { "data", "config", "recordings", "frames" }.Select(d => Path.Combine(Root, d)))
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.CreateDirectory(dir);
        }
        using (var picture = new OpenCvSharp.Mat(360, 640, OpenCvSharp.MatType.CV_8UC3, new OpenCvSharp.Scalar(90, 60, 30)))
        {
            OpenCvSharp.Cv2.PutText(picture, "VelveNo test frame", new OpenCvSharp.Point(40, 180),
                OpenCvSharp.HersheyFonts.HersheySimplex, 1.5, OpenCvSharp.Scalar.White, 3);
            OpenCvSharp.Cv2.ImWrite(Path.Combine(Root, "frames", "frame.png"), picture);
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
            $"--StandIns:Frames={Path.Combine(Root, "frames")}",
        ];
        var host = Builder([.. defaults, .. args]).Build();
        await host.StartAsync();
        return new AgentHost(host, port);
    }

    /// <summary>The program's own builder with the device stand-ins, as the Linux launcher starts it.</summary>
    private static IHostBuilder Builder(string[] args) => VelveNo.Agent.Linux.Program.CreateHostBuilder(args);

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
